/*
 * Serves a table of the categories linked to one service and edits those links. TableWithService
 * sets ServiceId, which Filter uses to restrict the rows. ConvertQueryToResult flattens each link
 * into a view row carrying the category's fields. FormatRowServiceCategory renders the archive and
 * default columns, and Order sorts, by default by localized category name. The add, delete,
 * archive and default methods change ServiceCategories rows and return an anonymous object with a
 * success flag and, on failure, a localized message.
 */
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Security.Principal;


namespace AlraNix.Domain.Services
{
    public class ServiceCategoryService : TableService<ServiceCategory, ServiceCategoryViewModel, ServiceCategorySubmitModel, IServiceCategory>
    {
        /// <summary>
        /// Filter reads this value; it stays 0 until TableWithService or a caller sets it, and 0
        /// restricts the table to ServiceId 0.
        /// </summary>
        public int ServiceId { get; set; }

        public ServiceCategoryService(AlraNixDataContext dc, ITableStateService tableStateService, IMapper mapper)
            : base(dc, tableStateService, mapper)
        {
            // Makes the base table format each row with the archive and default columns below.
            FormatRow = FormatRowServiceCategory;
        }

        public TableData TableWithService(int serviceid, TableState tableState)
        {
            this.ServiceId = serviceid;
            // Also written into the table state, so the service id travels with the state as
            // "tb_serviceid".
            tableState.State["tb_serviceid"] = serviceid.ToString();
            return this.Table(tableState);
        }

        protected override IQueryable<ServiceCategory> Filter(TableState tableState, IQueryable<ServiceCategory> query)
        {
            if (!String.IsNullOrEmpty(tableState.SearchString))
            {
                // Case-insensitive contains match on the category name, e.g. the search "Net"
                // becomes the pattern "%net%".
                query = query.Where(c => EF.Functions.Like(Convert.ToString(c.Category.NameXmlMapped).ToLower(), string.Format("%{0}%", tableState.SearchString.ToLower())));
            }
            // The service restriction applies whether or not a search string is given.
            return query.Where(x => x.ServiceId == this.ServiceId);
        }

        public override IQueryable ConvertQueryToResult(
            IQueryable<ServiceCategory> query)
        {
            // Id holds the category id, not the link row's id, which is why the row links and the
            // mutation methods take category ids.
            return query
                .Select(x => new ServiceCategoryView
                {
                    Id = x.Category.Id,
                    Name = x.Category.Name,
                    Description = x.Category.Description,
                    FullName = x.Category.FullName,
                    UsageDate = x.UsageDate,
                    IsArchive = x.IsArchive,
                    IsDefault = x.IsDefault
                });
        }

        public NameValueCollection FormatRowServiceCategory(object entityRaw, TableState tableState, bool excel)
        {
            // The cast expects rows produced by ConvertQueryToResult.
            var categoryService = (ServiceCategoryView)entityRaw;
            var result = TableDataService.FormatRow(categoryService, tableState, excel);

            // Only the "list" action gets the custom cells; any other action returns plain
            // formatting and discards the result built above.
            if (tableState.ActionName == "list")
            {
                foreach (var col in tableState.VisibleColumns)
                {
                    switch (col.Id.ToUpperInvariant())
                    {
                        case "ISARCHIVE":

                            // Excel gets a span with Yes or No; the screen gets a link that calls
                            // setCategoryArchive with the category id and current value, whose
                            // text offers the opposite action.
                            result[col.Id] = (excel) ? string.Format("<span>{0}</span>",
                                (categoryService.IsArchive) ?
                                AlraNix.ResourceHelper.GeneralResource("Common", "Yes", "Да") :
                                AlraNix.ResourceHelper.GeneralResource("Common", "No", "Нет")) :
                                string.Format("<a href=\"#\" class=\"customlink\" onclick=\"setCategoryArchive(this, {0}); return false;\" data-value=\"{1}\">{2}</a>", categoryService.Id, categoryService.IsArchive,
                                !categoryService.IsArchive ? ResourceHelper.GeneralResource("Category.SetArchive") : ResourceHelper.GeneralResource("Category.SetNotArchive"));

                            break;
                        case "ISDEFAULT":

                            // Unlike the archive link, this link text shows the current state
                            // rather than the action.
                            result[col.Id] = (excel) ? string.Format("<span>{0}</span>",
                                (categoryService.IsDefault) ?
                                AlraNix.ResourceHelper.GeneralResource("Common", "Yes", "Да") :
                                AlraNix.ResourceHelper.GeneralResource("Common", "No", "Нет")) :
                                string.Format("<a href=\"#\" class=\"customlink\" onclick=\"setCategoryDefault(this, {0}); return false;\" data-value=\"{1}\">{2}</a>", categoryService.Id, categoryService.IsDefault,
                                categoryService.IsDefault ? ResourceHelper.GeneralResource("Common.Yes") : ResourceHelper.GeneralResource("Common.No"));

                            break;
                    }
                }

                // Archived rows get the row class "unactive".
                if (categoryService.IsArchive)
                {
                    result["RowClass"] = "unactive";
                }

            }
            else
            {
                return TableDataService.FormatRow(entityRaw, tableState, excel);
            }

            return result;
        }

        protected override IQueryable<ServiceCategory> Order(IQueryable<ServiceCategory> query, TableState tableState)
        {
            // Only the first comma-separated part of tb_orderby is used, e.g. "CurrentName desc,
            // Id" sorts by CurrentName only.
            var sortexpression = (tableState.State["tb_orderby"] ?? string.Empty);
            var crntLang = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            // Capitalizes the culture's two-letter code, e.g. "ru" becomes "Ru", for
            // uf_CategoryNameOrder.
            crntLang = Char.ToUpper(crntLang[0]) + crntLang.Substring(1);

            if (sortexpression.Length == 0)
            {
                // With no sort given, links are joined to the localized names on CategoryId and
                // sorted ascending by CurrentName.
                return query.Join(_dc.uf_CategoryNameOrder(crntLang), q => q.CategoryId, nc => nc.Id, (q, nc) => new { q, nc }).OrderBy(h => h.nc.CurrentName).Select(h => h.q);
            }
            var director = sortexpression.Split(',')[0].Trim();
            var sortbyparts = (director).Split(' ');
            var sortby = sortbyparts[0] ?? string.Empty;
            // "UsageDate desc" gives UsageDate descending, and "UsageDate" alone gives ascending;
            // the comparison is case-sensitive, so any word other than "asc", such as "ASC", sorts
            // descending.
            var sortorder = ((sortbyparts.Length == 2) ? sortbyparts[1] : "asc") ?? "asc";
            var sortascending = sortorder == "asc";

            if (sortby == "CurrentName")
            {
                return sortascending ? query.Join(_dc.uf_CategoryNameOrder(crntLang), sc => sc.CategoryId, r => r.Id, (sc, r) => new { sc, r })
                    .OrderBy(x => x.r.CurrentName).Select(x => x.sc) : query.Join(_dc.uf_CategoryNameOrder(crntLang), sc => sc.CategoryId, r => r.Id, (sc, r) => new { sc, r })
                    .OrderByDescending(x => x.r.CurrentName).Select(x => x.sc);
            }
            // Any other column is sorted by its name through the OrderBy_ helpers.
            query = sortascending ? query.OrderBy_(sortby) : query.OrderByDescending_(sortby);
            return query;

        }

        public object DeleteCategories(int serviceid, int[] ids)
        {
            // An empty id array changes nothing and reports success.
            if (ids.Length > 0)
            {
                try
                {
                    _dc.ServiceCategories.RemoveRange(_dc.ServiceCategories.Where(sa => sa.ServiceId == serviceid && ids.Contains(sa.CategoryId)));
                    // Submits only when the removal tracked at least one delete.
                    if (_dc.GetChangeSet().Deletes.Any())
                    {
                        _dc.SubmitChanges();
                    }
                }
                catch
                {
                    return new { success = false, exception = ResourceHelper.GeneralResource("Category.CategoriesNotDeleted") };
                }
            }
            return new { success = true };
        }


        public object AddCategories(int serviceid, int[] ids, IAlraNixPrincipal principal)
        {
            if (ids.Length > 0)
            {
                try
                {
                    // Categories already linked to the service are skipped, so existing links are
                    // not added twice.
                    var resIds = ids.Where(x => !_dc.ServiceCategories.Any(sc => sc.ServiceId == serviceid && sc.CategoryId == x)).ToArray();

                    for (int i = 0; i < resIds.Length; i++)
                    {
                        _dc.ServiceCategories.Add(new ServiceCategory() { ServiceId = serviceid, CategoryId = resIds[i] });
                    }

                    _dc.SubmitChanges();

                }
                catch
                {
                    return new { success = false, exception = ResourceHelper.GeneralResource("Category.CategoriesNotAdded") };
                }
            }
            return new { success = true };
        }

        public object SetCategoriesArchive(int serviceid, int[] ids, bool issetarchive, bool isSingle, IAlraNixPrincipal principal)
        {

            try
            {
                // There is no empty-array check here; no ids match no rows, and the submit still
                // runs.
                var sacats = _dc.ServiceCategories.Where(x => x.ServiceId == serviceid && ids.Contains(x.CategoryId));

                foreach (var sc in sacats)
                {
                    sc.IsArchive = issetarchive;
                }
                _dc.SubmitChanges();
            }
            catch
            {
                // Builds the resource key from the flags, e.g. isSingle true and issetarchive
                // false give "Category.CategoryNotArchiveFalse".
                return new { success = false, exception = ResourceHelper.GeneralResource(string.Format("Category.Categor{0}NotArchive{1}", isSingle ? "y" : "ies", issetarchive)) };
            }
            return new { success = true };
        }

        public object SetCategoryDefault(int serviceid, int categoryid, bool isdefault, IAlraNixPrincipal principal)
        {
            try
            {
                var defaultcat = _dc.ServiceCategories.FirstOrDefault(x => x.ServiceId == serviceid && x.CategoryId == categoryid);
                // A missing link changes nothing and still reports success.
                if (defaultcat != null)
                {
                    defaultcat.IsDefault = isdefault;
                    _dc.SubmitChanges();
                }
            }
            catch
            {
                // Failure here returns an empty message instead of a resource text.
                return new { success = false, exception = "" };
            }
            return new { success = true };
        }
    }
}
