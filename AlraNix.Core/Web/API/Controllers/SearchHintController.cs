/*
 * Offers two endpoints over the same search service. A GET returns hints for a text with an
 * optional exclusion, and a POST returns tasks for a free-form condition from the body plus many
 * query options. Both pass the current principal and map any exception to a 400 response.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class SearchHintController : BaseController<ISearchHintService>
    {
        public SearchHintController(ISearchHintService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpGet]
        public SearchHintModel GetList(string search, string exclude = null)
        {
            try
            {
                var result = Service.GetHint(DataContext, search, exclude, principal);

                return result;
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the list of search hints.", ex.Message);
            }
        }

        /// <summary>
        /// Although named GetAll, this is a POST because the search condition arrives as an untyped
        /// JSON body, while all other options come from the query string.
        /// </summary>
        [HttpPost]
        public TaskListView GetAll([FromBody]dynamic searchCondition,
            string fields = null, string sort = null, string include = null, string search = null, int serviceid = -1, int filterid = -1,
            bool archive = false, int pagesize = 25, int page = 1, bool isLikeSearch = false, bool count = true, [FromQuery] TaskFilter taskFilter = null)
        {
            try
            {
                // Every argument is forwarded positionally in signature order. When not given, the
                // defaults are page 1 with page size 25, archive false, count true, and serviceid
                // and filterid -1.
                return Service.GetTasks(DataContext, principal, searchCondition, fields, sort, include, search, serviceid, filterid, archive, pagesize, page, isLikeSearch, count, taskFilter);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the list of tasks.", ex.Message);
            }
        }
    }
}
