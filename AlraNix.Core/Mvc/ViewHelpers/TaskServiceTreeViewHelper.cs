/*
 * Builds HTML markup strings for service hierarchies. One kind is a picker tree of services with
 * their permitted task types, and the other is an admin tree with expand state, delete links and
 * optional owner-based filtering. RenderServices walks one flat list by ParentId and recurses once
 * per child level, calling RenderTaskTypes for leaves that have several allowed types.
 * RenderTreeServices and RenderCustomTreeServices instead recurse through each service's own
 * Services collection. When restricted to the user's own services, RenderCustomTreeServices first
 * flattens each subtree into depth-tagged points with ServiceScopeIntoChilds, then keeps services
 * bottom-up. Names and descriptions go through QuoteText inside title attributes and through
 * WebUtility.HtmlEncode in element text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using AlraNix.Domain.Models;

namespace AlraNix.Mvc.ViewHelpers
{
    public static class TaskServiceTreeViewHelper
    {
        /// <summary>
        /// Renders one nesting level: only the services whose ParentId equals parentId (null
        /// selects roots), recursing into the same list for any service that has children there.
        /// tids limits which task types a leaf may offer.
        /// </summary>
        public static string RenderServices(IEnumerable<Service> services, int userId, IEnumerable<int> sids, IEnumerable<int> tids, int? parentId = null)
        {
            if (services == null)
                return string.Empty;

            // Materialized once so the repeated Where/Any scans below do not re-run a lazy query;
            // recursive calls pass this list back, so the cast then succeeds without copying.
            var serviceList = services as IList<Service> ?? services.ToList();
            
            if (!serviceList.Any())
                return string.Empty;

            // Arrays are passed down to the recursion, so deeper levels reuse them through the
            // same cast instead of calling ToArray again.
            var avaliableTypesIds = tids as int[] ?? tids.ToArray();
            var serviceIds = sids as int[] ?? sids.ToArray();
            var builder = new StringBuilder();
            // A child level whose services are all dropped by the visibility test below still
            // returns an empty "<ul class="services"></ul>", which is non-empty and so makes its
            // parent count as expandable.
            builder.Append("<ul class=\"services\">");
            
            // рекурсивный рендер сервисов
            foreach (Service currentService in serviceList.Where(s => s.ParentId == parentId))
            {
                // Parent status is decided by the supplied list, not by Service.Services, so a
                // service whose children were left out of the list is treated as a leaf.
                bool hasChilds = serviceList.Any(s => s.ParentId == currentService.Id);

                // Only leaves get task types. The filter matches tids against the Id of each
                // ServiceTaskTypes entry, while the TaskType selected from it supplies the ids
                // written into the markup.
                List<TaskType> avaliableTypes = hasChilds ? new List<TaskType>() : currentService.ServiceTaskTypes
                    .Where(x => avaliableTypesIds.Contains(x.Id))
                    .Select(x => x.TaskType).ToList();

                var childs = hasChilds
                    ? RenderServices(serviceList, userId, serviceIds, avaliableTypesIds, currentService.Id)
                    : string.Empty;
                
                // A nested type list is built only for two or more types; exactly one type is
                // written as data-type-id on the service itself, and zero types adds nothing.
                var types = avaliableTypes.Count() > 1
                    ? RenderTaskTypes(avaliableTypes.OrderBy(t => t.SortOrder), currentService.Id)
                    : string.Empty;
                
                // Example: a leaf with 2 permitted types expands to show them; a leaf with 1 type
                // is an endpoint that already carries its type id.
                bool hasExpand = !string.IsNullOrEmpty(childs) || avaliableTypes.Count() > 1;

                // For endpoints this yields "service  endpoint" with two spaces, which still gives
                // the two classes.
                string cssClass = "service " + (hasExpand ? "" : " endpoint");

                // Parents are always shown, as are leaves with no task types at all; a leaf whose
                // types all fall outside tids is dropped. Example: types {5,6} with tids {7} gives
                // an empty avaliableTypes list and the service is skipped.
                if (hasChilds || !currentService.ServiceTaskTypes.Any() || avaliableTypes.Any())
                {

                    if (avaliableTypes.Count() != 1)
                        builder.AppendFormat("<li data-service-id=\"{0}\" class=\"{1}\"><div>", currentService.Id, cssClass);
                    else
                        builder.AppendFormat("<li data-service-id=\"{0}\" data-type-id=\"{2}\" class=\"{1}\"><div>", currentService.Id, cssClass, avaliableTypes.First().Id);

                    if (hasExpand)
                        builder.Append("<i></i>");
                    // QuoteText escapes only double quotes for the title attribute, while the
                    // visible text is fully HTML-encoded.
                    builder.Append("<h3 title=\"").Append(QuoteText(currentService.Name)).Append("\">").Append(WebUtility.HtmlEncode(currentService.Name)).Append("</h3>")
                        .Append("<p title=\"").Append(QuoteText(currentService.Description)).Append("\">").Append(WebUtility.HtmlEncode(currentService.Description)).Append("</p>");

                    // Child services come before the type list, and both sit inside the same div
                    // before it is closed.
                    builder.Append(childs);
                    builder.Append(types);

                    builder.Append("</div></li>");
                }
            }
            builder.Append("</ul>");
            return builder.ToString();
        }


        /// <summary>
        /// Recurses through service.Services rather than a flat list, keeping only non-archived
        /// children whose ids are in sids, ordered by OrderNumber. The recursive call goes to
        /// RenderServices with parentId left null, so only those children whose ParentId is null
        /// are rendered there.
        /// </summary>
        public static string RenderServices_old(IEnumerable<Service> services, int userId, IEnumerable<int> sids, IEnumerable<int> tids)
        {
            if ((services == null) || (!services.Any())) return "";
            var builder = new StringBuilder();
            builder.Append("<ul class=\"services\">");
            foreach (Service service in services)
            {
                // A lazy query that is re-evaluated by each Count and First below.
                IEnumerable<TaskType> types = service.Services.Any()
                    ? new List<TaskType>()
                    : service.ServiceTaskTypes
                        .Where(x => tids.Contains(x.Id))
                        .Select(x => x.TaskType);

                var childs = RenderServices(
                    service.Services.Where(s => !s.IsArchive && sids.Contains(s.Id)).OrderBy(s => s.OrderNumber), userId,
                    sids, tids);
                var tsk = types.Count() <= 1 ? "" : RenderTaskTypes(types.OrderBy(t => t.SortOrder), service.Id);
                // && binds tighter than ||, so any non-empty child markup alone makes the node
                // expandable.
                bool hasExpand = !string.IsNullOrEmpty(childs) || !string.IsNullOrEmpty(tsk) && (types.Count() != 1);

                string cssClass = "service " + (hasExpand ? "" : " endpoint");

                // Same rule as RenderServices: exactly one type is put on the service item itself.
                if (types.Count() != 1)
                    builder.AppendFormat("<li data-service-id=\"{0}\" class=\"{1}\"><div>", service.Id, cssClass);
                else
                    builder.AppendFormat("<li data-service-id=\"{0}\" data-type-id=\"{2}\" class=\"{1}\"><div>", service.Id, cssClass, types.First().Id);

                if (hasExpand)
                    builder.Append("<i></i>");
                builder.Append("<h3 title=\"").Append(QuoteText(service.Name)).Append("\">").Append(WebUtility.HtmlEncode(service.Name)).Append("</h3>")
                    .Append("<p title=\"").Append(QuoteText(service.Description)).Append("\">").Append(WebUtility.HtmlEncode(service.Description)).Append("</p>");

                builder.Append(childs);
                builder.Append(tsk);

                builder.Append("</div></li>");
            }
            builder.Append("</ul>");
            return builder.ToString();
        }

        /// <summary>
        /// Null or empty gives an empty string; otherwise only double quotes become the numeric
        /// entity, e.g. a"b becomes a&amp;#34;b, and every other character is left as is.
        /// </summary>
        public static string QuoteText(string text)
        {
            if (String.IsNullOrEmpty(text))
                return String.Empty;
            return text.Replace("\"", "&#34;");
        }

        /// <summary>
        /// Each type becomes an endpoint item carrying both the service id and the type id, so a
        /// selection identifies the pair. Null or empty input gives an empty string.
        /// </summary>
        public static string RenderTaskTypes(IEnumerable<TaskType> types, int serviceId)
        {
            if ((types == null) || (!types.Any()))
                return "";
            var builder = new StringBuilder();
            builder.Append("<ul class=\"types\">");
            foreach (TaskType type in types)
                builder.AppendFormat("<li data-service-id=\"{0}\" data-type-id=\"{1}\" class=\"endpoint tasktype\"><div>",
                        serviceId, type.Id)
                    .Append("<h3 title=\"").Append(QuoteText(type.Name)).Append("\">").Append(WebUtility.HtmlEncode(type.Name)).Append("</h3>")
                    .Append("<p title=\"").Append(QuoteText(type.Description)).Append("\">").Append(WebUtility.HtmlEncode(type.Description)).Append("</p>").Append("</div></li>");
            builder.Append("</ul>");
            return builder.ToString();
        }

        /// <summary>
        /// Non-root levels are wrapped in an ol tagged with the parent id and hidden unless that
        /// parent is in expandedIds; the root level gets no wrapper, so the caller supplies its
        /// container.
        /// </summary>
        public static string RenderTreeServices(IEnumerable<Service> services, IEnumerable<int> expandedIds)
        {
            if (services == null || !services.Any())
                return "";
            var builder = new StringBuilder();
            // The level counts as root when its first service has no ParentId; the guard above
            // ensures there is a first service.
            bool isroot = services.Any() ? services.First().ParentId.HasValue ? false : true : false;

            // ParentId.Value is only read here, when isroot is false and ParentId therefore has a
            // value.
            if (!isroot)
            builder.AppendFormat("<ol parentid=\"{0}\" class=\"{1}\">", services.First().ParentId,
                expandedIds.Contains(services.First().ParentId.Value) ? "" : "hidden");
            foreach (Service service in services.OrderBy(s => s.OrderNumber))
            {
                // A service with no children yields an empty string from the guard, so no empty ol
                // is written.
                var childs = RenderTreeServices(service.Services.OrderBy(s => s.OrderNumber), expandedIds);
                builder.AppendFormat("<li id=\"list_{0}\" class=\"{1}\" serviceid=\"{0}\"><div class=\"sholder\">",
                    service.Id, (expandedIds.Contains(service.Id) && service.HasChildren) ? "expanded" : "");
                builder.Append("<span class=\"icons hover\">");
                builder.AppendFormat("<img class=\"handle\" src=\"img/sort.gif\" title=\"{0}\">",
                    ResourceHelper.GeneralResource("Service.Handle"));
                // The first resource text is the icon tooltip and the third becomes the confirm
                // prompt; if the prompt is declined, the link is not followed.
                builder.AppendFormat(
                    "<a href=\"service.ivp/delete?id={1}\" onclick=\"return confirm('{2}');\"><img src=\"img/trash.gif\" title=\"{0}\"></a>",
                    ResourceHelper.GeneralResource("Common.Delete"), service.Id,
                    ResourceHelper.GeneralResource("Service.SureDeleteService"));
                builder.Append("</span><div class=\"serviceholder\">");
                if (service.HasChildren)
                {
                    // The icon shows minus for expanded nodes and plus for collapsed ones,
                    // matching the ol hidden class above.
                    builder.AppendFormat("<a class=\"expand\" onclick=\"return expand({0})\">", service.Id).AppendFormat(
                        "<img src=\"img/tree/{0}\" class=\"expandico\">",
                        expandedIds.Contains(service.Id) ? "minus.gif" : "plus.gif").Append("</a>");
                }
                // The name link both navigates through onclick using the page's base variable and
                // keeps a plain href; rel holds the URL of the description.
                builder.AppendFormat(
                        "<a class=\"servicename\" onclick=\"window.location=base + 'service.ivp/view/{0}'\" href=\"service.ivp/view/{0}\" rel=\"service.ivp/getdescription?id={0}\">",
                        service.Id).AppendFormat(
                        "<span class=\"{0}\">", (service.IsArchive ? "archive" : ""))
                    .Append(WebUtility.HtmlEncode(service.Name)).Append(" (").Append(WebUtility.HtmlEncode(service.Code)).Append(")").Append("</span></a></div></div>");
                builder.Append(childs);
                builder.Append("</li>");
            }
            if (!isroot)
                builder.Append("</ol>");
            return builder.ToString();
        }

        /// <summary>
        /// Pairs a service with its nesting depth; RenderCustomTreeServices starts each of its top
        /// services at Step 1.
        /// </summary>
        internal class ServiceGraphPoint
        {
            public int Step { get; set; }
            public Service Service { get; set; }
        }

        // Собираем лесенку - шаг это один уровень вложенности
        private static List<ServiceGraphPoint> ServiceScopeIntoChilds(Service service, int step)
        {
            // Collects a pre-order list: the service itself, then each child's subtree one step
            // deeper. Example: A with child B, which has child C, started at 1 gives [A:1, B:2,
            // C:3].
            List<ServiceGraphPoint> sListReturn = new List<ServiceGraphPoint>();
            ServiceGraphPoint sgp = new ServiceGraphPoint();
            sgp.Service = service;
            sgp.Step = step;
            sListReturn.Add(sgp);
            if (service.HasChildren)
            {
                step++;
                foreach (Service s in service.Services)
                {
                    sListReturn.AddRange(ServiceScopeIntoChilds(s, step));
                }
            }
            return sListReturn;
        }

        /// <summary>
        /// Opens its own data context per call and checks only ServiceOwners for the user id; First
        /// throws when no service has that id.
        /// </summary>
        public static bool IsServiceUserOwnerOrDeputy(int serviceId, int userId)
        {
            bool isOwner = false;
            using (var db = new AlraNixDataContext())
            {
                isOwner = db.Services.First(s => s.Id == serviceId).ServiceOwners.Any(so => so.UserId == userId);
            }
            return isOwner;
        }


        /// <summary>
        /// Same layout as RenderTreeServices, but with editOwnServices set it shows only services
        /// the user owns or that lead down to one. Ancestors the user does not own are greyed, with
        /// no delete icon and no view link.
        /// </summary>
        public static string RenderCustomTreeServices(IEnumerable<Service> services, IEnumerable<int> expandedIds, bool editOwnServices, int userId)
        {
            if (services == null || !services.Any())
                return "";
            var printableServices = new List<Service>();
            // The filter is recomputed at every recursion level, over the subtrees of that level's
            // services.
            if (editOwnServices)
            {
                // Находим все сервисы, которыми может нужно рисовать
                List<ServiceGraphPoint> serviceGraphPoint = new List<ServiceGraphPoint>();
                foreach (Service service0 in services)
                {
                    var _step = 1;
                    serviceGraphPoint.AddRange(ServiceScopeIntoChilds(service0, _step));
                }
                // Максимальный уровень в лесенке
                int stepcount = serviceGraphPoint.Max(sg => sg.Step);
                // Идем подноем лестницы, чтобы собрать те сервисы, в которых либо есть ветки, по которым может приписан пользователь,
                // либо сами эти сервисы
                for (int step = stepcount; step>=1;step--)
                {
                    // Walking from the deepest step up means that when a level is checked, its
                    // qualifying children are already in printableServices. Example: A:1, B:2, C:3
                    // with the user owning only C adds C, then B (child C is listed), then A.
                    var printSteps = serviceGraphPoint.Where(sg => sg.Step==step);
                    printableServices.AddRange(printSteps.Where(s=>s.Service.ServiceOwners.Any(so=>so.UserId == userId) || printableServices.Intersect(s.Service.Services).Any()).Select(s=>s.Service));
                }
            }

            var builder = new StringBuilder();
            bool isroot = services.Any() ? services.First().ParentId.HasValue ? false : true : false;

            if (!isroot)
            builder.AppendFormat("<ol parentid=\"{0}\" class=\"{1}\">", services.First().ParentId,
                expandedIds.Contains(services.First().ParentId.Value) ? "" : "hidden");

            foreach (Service service in services.OrderBy(s => s.OrderNumber))
            {
                // A skipped service is not recursed into, so none of its descendants appear
                // either.
                if ((!editOwnServices) || (printableServices.Contains(service)))
                {
                    // Grey means a service shown only as a path to owned descendants; a service
                    // with no owners at all is also grey, since All over an empty set is true.
                    bool isGray = (editOwnServices) ? service.ServiceOwners.All(so => so.UserId != userId) : false;

                    var childs = RenderCustomTreeServices(service.Services.OrderBy(s => s.OrderNumber), expandedIds, editOwnServices, userId);
                    //Рекурсия и сбор ее результатов
                    builder.AppendFormat("<li id=\"list_{0}\" class=\"{1}\" serviceid=\"{0}\" myparentid=\"{2}\"><div class=\"sholder relative\">",
                        service.Id, (expandedIds.Contains(service.Id) && service.HasChildren) ? "expanded" : "",
                        service.ParentId.HasValue ? service.ParentId : 0);
                    builder.Append("<span class=\"icons\">");
                    builder.AppendFormat("<span class=\"handle icon-move\" title=\"{0}\"></span>", ResourceHelper.GeneralResource("Service.Handle"));
                    // For non-grey rows this string closes the icons span and opens a positioned
                    // span, which the append below then closes; for grey rows that append closes
                    // the icons span instead.
                    if (!isGray)
                        builder.AppendFormat(
                            "</span><span class=\"absolute right18\"><a href=\"service.ivp/delete?id={1}\" onclick=\"return deleteService({1});\"><span class=\"icon-x\" title=\"{0}\"></span></a>",
                            ResourceHelper.GeneralResource("Common.Delete"), service.Id,
                            ResourceHelper.GeneralResource("Service.SureDeleteService"));
                    builder.Append("</span><div class=\"serviceholder\">");
                    if (service.HasChildren)
                    {
                        builder.AppendFormat("<a class=\"expand\" onclick=\"return expand({0})\">", service.Id).AppendFormat(
                            "<span class=\"expandico blue icon-{0}\"></span>",
                            expandedIds.Contains(service.Id) ? "minus" : "plus").Append("</a>");
                    }

                    // Grey rows show the name and code without href or onclick, so they cannot be
                    // opened from the tree.
                    if (!isGray)
                        builder.AppendFormat(
                            "<a class=\"servicename " + (service.HasChildren ? "padding0" : "") + "\" onclick=\"window.location=base + 'service.ivp/view/{0}'\" href=\"service.ivp/view/{0}\" rel=\"service.ivp/getdescription?id={0}\">",
                            service.Id).AppendFormat(
                                "<span class=\"{0}\">", (service.IsArchive ? "archive" : ""))
                            .Append(WebUtility.HtmlEncode(service.Name)).Append(" (").Append(WebUtility.HtmlEncode(service.Code)).Append(")").Append("</span></a></div></div>");
                    else
                        builder.AppendFormat(
                                "<a class=\"grey servicename\" >",
                                service.Id).AppendFormat(
                                "<span class=\"{0}\">", (service.IsArchive ? "archive" : ""))
                            .Append(WebUtility.HtmlEncode(service.Name)).Append(" (").Append(WebUtility.HtmlEncode(service.Code)).Append(")").Append("</span></a></div></div>");

                    
                    builder.Append(childs);
                    builder.Append("</li>");
                }
            }
            if (!isroot)
                builder.Append("</ol>");
            return builder.ToString();
        }




    }
}
