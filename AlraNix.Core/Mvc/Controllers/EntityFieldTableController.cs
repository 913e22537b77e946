/*
 * Drives a table of field entities shown as a tree grid. ProcessTable builds the state, columns
 * and filter, then chains the custom filter, row filter, search and ordering onto one query. It
 * renders the result grouped by form attribute group rather than as paged rows.
 */
using System.Linq;
using AlraNix.Common;
using AlraNix.Domain.Models;
using AlraNix.Domain.Helpers;
using AlraNix.Common.Helpers;
using JetBrains.Annotations;

namespace AlraNix.Mvc.Controllers
{
	public class EntityFieldTableController<TEntity> : Web.Infrastructure.Controller.TableController<AlraNixDataContext, TEntity>
		where TEntity : class, IField, new()
	{
		public override void List()
		{
			RegisterScript("jquery.treegrid.min.js");
			RegisterStylesheet("jquery.treegrid.css");

			base.List();
		}

		protected override void ProcessTable()
		{
			using (var dc = new AlraNixDataContext())
			{
				InitState(null);

				CustomInit(dc);

				CreateColumns(dc);

				CreateFilterConditions(dc, false);

				InitColumns();
				InitFilter(false);
				InitPaging();

				/*
				 * 
				 * Сформировать запрос
				 * 
				 */
				var query = GenerateQuery(dc);

				/*
				 * 
				 * Добавление условий выборки и фильтра для строк таблицы
				 * 
				 */
				try
				{
					query = CustomFilter(dc, query);
					query = FilterRows(dc, query);
					query = Search(query, dc);
					query = Order(dc, query);
				}
				catch (System.Linq.Dynamic.Core.Exceptions.ParseException ex)
				{
					// A parse error from the dynamic LINQ filter, search or ordering text resets
					// this user's stored state to the default, so the broken expression is not
					// applied again next time, and empties the query so the view shows no rows.
					ViewData.Exceptions.Add(ex);

					State = DefaultState;

					Web.Infrastructure.State.StateInitializer.SetState(Name + ActionKey, State, Identity.Id);

					query = query.Where(q => false);
				}

				ViewData["Entities"] = query.ToEntityFormAttributeGroup();

				RenderView();
			}
		}

		protected override void EntityLoaded(AlraNixDataContext dc, TEntity entity)
		{
			base.EntityLoaded(dc, entity);

			ViewData["postback"] = true;

			if (!string.IsNullOrEmpty(Common.Helpers.RequestHelper.QueryForm(Request, "closeaftersave")))
			{
				ViewData["closeaftersave"] = true;
			}
		}
	}
}
