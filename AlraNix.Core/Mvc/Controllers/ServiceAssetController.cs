/*
 * Lists the assets linked to one service and lets a user link assets to it or unlink them. The
 * class fills in query, filter, ordering and projection hooks of the generic TableController base.
 * List stores the requested service id in ServiceId, and the query hooks read it. AddAsset and
 * DeleteAssets change the ServiceAsset links first, then call List so the table is redrawn. Order
 * turns the saved "tb_orderby" state into chained sorts. Keys of the form "field<id>" sort by an
 * asset attribute value fetched through a database function.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editservices")]
    public class ServiceAssetController : TableController<AlraNixDataContext, Asset>
    {
        /// <summary>
        /// Service whose assets are shown; it stays 0 when the id is missing or not a number, and
        /// GenerateQuery then returns no rows.
        /// </summary>
        protected int ServiceId;

        public void List(string serviceid)
        {
            // The full page layout is set only when the request has no "nolayout" value; otherwise
            // only the table template is set.
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
                LayoutPath = "~/views/service/serviceassets.haml";
            TemplatePath = "~/views/service/_serviceassettable.haml";
            // TryParse sets ServiceId to 0 on failure, so a bad id gives an empty table instead of
            // an error.
            int.TryParse(serviceid, out ServiceId);
            base.List();
        }

        protected override IQueryable<Asset> CustomFilter(AlraNixDataContext dc, IQueryable<Asset> query)
        {
            // Collects the ids of assets in the listed set that the current user matches under
            // AssetByUser, ordered by Path, for the view; the query itself is returned unfiltered.
            var auservices = query.OrderBy(q => q.Path)
                .Where(AssetSpecification.AssetByUser(dc, Identity.Id).Predicate);
            ViewData["assetIds"] = auservices.Select(s => s.Id).ToList();
            return query;
        }

        public void AddAsset()
        {
            // Several asset ids may come in one "assetid" value, and each is linked on its own.
            var assetIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "assetid"));
            int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out var serviceid);

            if (assetIds != null && assetIds.Length > 0 && serviceid > 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    try
                    {
                        // The service is loaded once; if it does not exist, the loop adds nothing.
                        var service = dc.Services.SingleOrDefault(s => s.Id == serviceid);
                        foreach (var assetid in assetIds)
                        {
                            var asset = dc.Assets.SingleOrDefault(a => a.Id == assetid);
                            // Unknown assets and assets already linked are skipped. An id repeated
                            // in the input is added only once, because the new link is already in
                            // ServiceAssets when the repeat is checked.
                            if (service != null && asset != null &&
                                service.ServiceAssets.All(x => x.AssetId != assetid))
                            {
                                service.ServiceAssets.Add(new ServiceAsset
                                {
                                    AssetId = assetid
                                });
                                // Changes are saved after each link, so links saved before a
                                // failure stay saved.
                                dc.SubmitChanges();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Errors are collected for the view instead of thrown, and the list below
                        // is still redrawn.
                        ViewData.Exceptions.Add(exception);
                    }
                }
            }

            List(RequestHelper.QueryForm(Request, "serviceid"));
        }

        public void DeleteAssets()
        {
            int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out ServiceId);
            var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));

            if (ids.Length > 0)
            {
                using var dc = new AlraNixDataContext();
                // Only links of this service whose asset id is in the posted "ids[]" list are
                // removed.
                dc.ServiceAssets.RemoveRange(dc.ServiceAssets.Where(sa =>
                    sa.ServiceId == ServiceId && ids.Contains(sa.AssetId)));
                // Changes are saved only when at least one link was marked for deletion.
                if (dc.GetChangeSet().Deletes.Any()) dc.SubmitChanges();
            }

            List(RequestHelper.QueryForm(Request, "serviceid"));
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<Asset> query)
        {
            return query.Select(q => new Domain.ViewModels.AssetViewModel(q.Id, q.GenerateFullName()));
        }

        protected override IQueryable<Asset> GenerateQuery(AlraNixDataContext dc)
        {
            // A query that matches nothing keeps the IQueryable<Asset> type the base expects.
            if (ServiceId == 0)
                return dc.Assets.Where(a => false);

            return dc.ServiceAssets.Where(sa => sa.ServiceId == ServiceId).Select(sa => sa.Asset);
        }

        protected override IQueryable<Asset> Order(AlraNixDataContext dc, IQueryable<Asset> query)
        {
            // Expected form is comma-separated keys with an optional direction, e.g. "Path asc,
            // field12 desc".
            var orderby = State["tb_orderby"] ?? "";
            if (orderby.Length == 0)
                return query;

            var first = true;
            foreach (var item in orderby.Split(','))
            {
                // "field12 desc" splits into field "field12" and direction "desc"; "Path" alone
                // gets "asc".
                var parsed = item.Trim().Split(' ');
                if (parsed.Length > 0)
                {
                    var field = parsed[0] ?? "";
                    var dir = parsed.Length == 2 ? parsed[1] ?? "asc" : "asc";
                    // Any direction other than exactly "asc" sorts descending.
                    var asc = dir == "asc";
                    if (field.StartsWith("field"))
                    {
                        // Dropping the five-character "field" prefix leaves "12". A value
                        // containing "|" gives several parts and is ignored.
                        var values = field.Remove(0, 5).Split('|');
                        if (values.Length == 1)
                        {
                            if (int.TryParse(values[0], out var fieldid))
                            {
                                var assettypefield = dc.AssetTypeFields.SingleOrDefault(f => f.Id == fieldid);
                                if (assettypefield != null)
                                {
                                    // Numeric fields sort by their float value, so 9 comes before
                                    // 10; other field types sort as text, where "10" comes before
                                    // "9".
                                    if (assettypefield.FieldTypeId == (int)Domain.FieldType.Numeric)
                                    {
                                        System.Linq.Expressions.Expression<Func<Asset, float?>> keySelector =
                                            a => dc.uf_GetNumericAssetAttribute(a.Id, fieldid);
                                        query = SortingAssetQuery(query, keySelector, asc, ref first);
                                    }
                                    else
                                    {
                                        System.Linq.Expressions.Expression<Func<Asset, string>> keySelector =
                                            a => dc.uf_GetAssetAttribute(a.Id, fieldid);
                                        query = SortingAssetQuery(query, keySelector, asc, ref first);
                                    }

                                    first = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Plain names are sorted by property name through the dynamic helpers;
                        // only the first key applied uses OrderBy.
                        if (first)
                        {
                            first = false;
                            query = asc ? query.OrderBy_(field) : query.OrderByDescending_(field);
                        }
                        else
                        {
                            // The cast holds because an earlier key has already ordered the query.
                            query = asc
                                ? ((IOrderedQueryable<Asset>)query).ThenBy_(field)
                                : ((IOrderedQueryable<Asset>)query).ThenByDescending_(field);
                        }
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Uses OrderBy for the first key and ThenBy afterwards, and clears the caller's flag
        /// through ref so later keys chain onto this one.
        /// </summary>
        private static IQueryable<Asset> SortingAssetQuery<TModel>(IQueryable<Asset> query, System.Linq.Expressions.Expression<Func<Asset, TModel>> keySelector, bool isAascending, ref bool firstOrdering)
        {
            if (firstOrdering)
            {
                firstOrdering = false;
                return isAascending
                    ? query.OrderBy(keySelector)
                    : query.OrderByDescending(keySelector);
            }

            return isAascending
                ? ((IOrderedQueryable<Asset>)query).ThenBy(keySelector)
                : ((IOrderedQueryable<Asset>)query).ThenByDescending(keySelector);
        }
    }
}
