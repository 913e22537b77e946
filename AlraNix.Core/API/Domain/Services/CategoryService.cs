/*
 * Serves category data to the API. GetAll builds a paged list whose items carry only the requested
 * fields, and Get maps one category view to a CategoryView; both read localized names and
 * descriptions from stored XML through LINQHelper. GetCategoryList chooses the source set: all
 * categories, the categories linked to a service, or, in task hint mode, the ids the task service
 * suggests for a search. Paging state inherited from BaseService is set by Paginate and then read
 * back to slice the query and fill the Paginator.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public class CategoryService : BaseService, ICategoryService
    {
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;

        public CategoryService(AlraNix.Domain.Services.ITaskService alraNixTaskService)
        {
            _alraNixTaskService = alraNixTaskService;
        }

        public CategoryListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid = -1, string fields = null, string search = null, int pagesize = 25, int page = 1, bool isTaskHintMode = false)
        {
            var cl = GetCategoryList(dc, principal, serviceid, search, isTaskHintMode);

            var categories = new List<dynamic>();

            // With no field list every CategoryView property is emitted; otherwise "Name, Path"
            // becomes ["Name","Path"] once spaces are stripped. Matching is case-sensitive, so
            // unknown or differently cased names are ignored.
            var ps = fields == null
                ? typeof(CategoryView).GetProperties().Select(x => x.Name).ToList()
                : fields.Replace(" ", "").Split(',').ToList();

            var containsName = ps.Contains(nameof(CategoryView.Name));
            var containsDescription = ps.Contains(nameof(CategoryView.Description));
            var containsParentId = ps.Contains(nameof(CategoryView.ParentId));
            var containsPath = ps.Contains(nameof(CategoryView.Path));
            var containsBreadCrumbs = ps.Contains(nameof(CategoryView.BreadCrumbs));

            // Paginate must run before the slice below because it sets the Page and PageSize used
            // there; for example, Page 3 with PageSize 25 skips 50 rows and takes 25.
            Paginate(cl.Count(), pagesize, page);

            var items = cl.Skip((Page - 1) * PageSize).Take(PageSize);

            foreach (var i in items)
            {
                dynamic newObject = new ExpandoObject();
                // Id is always included, whatever fields were requested.
                newObject.Id = i.Id;
                
                if (containsName)
                    newObject.Name = LINQHelper.GetCurrentLanguageText(i.NameXml);

                if (containsDescription)
                    newObject.Description = LINQHelper.GetCurrentLanguageText(i.DescriptionXml);

                if (containsParentId)
                    newObject.ParentId = i.ParentId;

                if (containsPath)
                    newObject.Path = i.Path;

                if (containsBreadCrumbs)
                    newObject.BreadCrumbs = i.FullName;
                
                categories.Add(newObject);
                // Counts the items actually returned, which falls below PageSize on the last page.
                CountOnPage++;
            }

            var paginator = new Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            return new CategoryListView
            {
                Categories = categories,
                Paginator = paginator
            };
        }

        public CategoryView Get(AlraNixDataContext dc, int id)
        {
            // The id must exist: GetCategoryView returns null when nothing matches, and the
            // mapping below dereferences the result.
            var c = GetCategoryView(dc, id);
            
            return new CategoryView
            {
                BreadCrumbs = c.GetBreadCrumbs(),
                Description = LINQHelper.GetCurrentLanguageText(c.DescriptionXml),
                Id = c.Id,
                Name = LINQHelper.GetCurrentLanguageText(c.NameXml),
                ParentId = c.ParentId,
                Path = c.Path,
            };
        }

        public IOrderedQueryable<Category> GetCategoryList(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceId = -1, string search = null, bool isTaskHintMode = false)
        {
            IQueryable<Category> categories;

            if (serviceId > 0)
            {
                if (isTaskHintMode)
                {
                    var ids = FindCategoriesForTask(dc, principal, serviceId, search);

                    // Ids arrive in suggestion order. The rows are loaded into memory so that
                    // ordering by Array.IndexOf runs on the list and restores that order. This
                    // branch returns before the search filter and Path ordering, and ids with no
                    // category row are dropped.
                    return dc.Categories.Where(x => ids.Contains(x.Id)).ToList().AsQueryable().OrderBy(x => Array.IndexOf(ids, x.Id));
                }

                var sc = dc.ServiceCategories.Where(x => x.ServiceId == serviceId);
                // The inner join keeps only categories linked to the service through
                // ServiceCategories.
                categories = dc.Categories.Join(sc, c => c.Id, sc => sc.CategoryId, (c, sc) => c);
            }
            else
            {
                categories = dc.Categories.Select(c => c);
            }

            if (!string.IsNullOrEmpty(search))
            {
                // Case-insensitive substring match on the mapped name XML converted to text, so
                // any text stored in that XML can match.
                categories = categories.Where(x => search == null || EF.Functions.Like(Convert.ToString(x.NameXmlMapped).ToLower(), "%" + search.ToLower() + "%"));
            }

            // Results are ordered by Path, so paging in GetAll slices a stable sequence.
            return categories.OrderBy(x => x.Path);
        }

        public vw_Category GetCategoryView(AlraNixDataContext dc, int id)
        {
            return dc.vw_Categories.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Returns id's of categories which match search string and service setup
        /// </summary>
        public int[] FindCategoriesForTask(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceId, string searchString = "")
        {
            var identity = principal.Identity as IAlraNixIdentity;
            // A null search string is passed on as empty. Each suggestion's data must be a
            // SuggestionCategoryData or the cast throws, and the ids keep the task service's
            // order.
            return _alraNixTaskService.FindCategories(dc, searchString ?? "", serviceId, identity, true).Select(x => ((SuggestionCategoryData)x.data).cid).ToArray();
        }
    }
}
