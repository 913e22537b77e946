/*
 * Groups task bookkeeping fields: creation and change times, root id and path, editor, planned and
 * fact reaction and resolution times with nullable overdue flags, hours, price and XML data.
 */
using System;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels;

public interface ITaskCalculateFields
{
    DateTime Created { get; set; }
    int RootId { get; set; }
    int? EditorId { get; set; }
    string Path { get; set; }
    bool? ResolutionOverdue { get; set; }
    bool? ReactionOverdue { get; set; }
    DateTime? Changed { get; set; }
    XElement Data { get; set; }
    int? ReactionTime { get; set; }
    int? ReactionTimeFact { get; set; }
    int? ResolutionTime { get; set; }
    int? ResolutionTimeFact { get; set; }
    decimal? Hours { get; set; }
    decimal? Price { get; set; }
}
