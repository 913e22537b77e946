/*
 * Holds paging state: page, size, counts and the page scope bounds. TotalCount is a bool, separate
 * from the int Count.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.ViewModels;

public interface IPagination
{
    int Page { get; set; }
    int PageSize { get; set; }
    int Count { get; set; }
    int PageCount { get; set; }
    int CountOnPage { get; set; }
    int PageScopeStart { get; set; }
    int PageScopeEnd { get; set; }
    bool TotalCount { get; set; }
}
