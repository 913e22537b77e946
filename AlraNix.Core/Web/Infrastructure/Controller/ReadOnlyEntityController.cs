/*
 * Serves read-only listing and single-record pages for one entity type from a DbContext, as either
 * a rendered view or JSON. List builds a query from the request's "where", "search" and "orderby"
 * values, then applies CustomFilter, and only then runs it. View parses an id, loads one entity
 * and passes it to EntityLoaded. The overridable hooks BeforeLoadList, CustomFilter and
 * EntityLoaded do nothing here. Each action creates its own data context and disposes it when the
 * action ends.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Globalization;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Domain;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;

namespace AlraNix.Web.Infrastructure.Controller;

/// <summary>
/// The new() constraint on TDataContext is what lets each action create its own short-lived
/// context.
/// </summary>
public class ReadOnlyEntityController<TEntity, TDataContext> : ControllerBase
	where TEntity : class, IEntity, new()
	where TDataContext : DbContext, ISubmitChanges, new()
{
	protected virtual void EntityLoaded(TDataContext dc, TEntity entity)
	{
	}

	protected virtual void BeforeLoadList(TDataContext dc)
	{
	}

	public virtual void Default() => List();

	public virtual void List()
	{
		// The default template is set only if none is set yet, so a subclass can assign
		// TemplatePath before calling the base action.
		if (string.IsNullOrEmpty(TemplatePath))
		{
			TemplatePath = $"~/views/{Name}/list.haml";
		}

		// Any non-empty "nolayout" query or form value stops the default page layout from being
		// applied.
		if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
		{
			LayoutPath = "~/views/layouts/page.haml";
		}

		RegisterTableScripts();

		using var dc = new TDataContext();

		// Runs after the context exists but before any query is built.
		BeforeLoadList(dc);

		if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
		{
			IQueryable<TEntity> query = dc.Set<TEntity>();

			// The "where" filter is honored only for JSON requests; the view branch ignores it.
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "where")))
			{
				query = WhereEquals(query, RequestHelper.QueryForm(Request, "where"));
			}

			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "search")))
			{
				// The search text is lowercased and trimmed, then passed as an argument to the
				// generated expression rather than joined into it.
				query = query.Where(LINQHelper.GenerateSearchString(typeof(TEntity)), RequestHelper.QueryForm(Request, "search")?.ToLower().Trim());
			}
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "orderby")))
			{
				query = query.OrderBy(CheckOrderBy(RequestHelper.QueryForm(Request, "orderby")));
			}

			// The subclass filter is applied last, after search and ordering.
			query = CustomFilter(dc, query);

			var result = query.ToArray();

			RenderJson(result);
		}
		else
		{
			IQueryable<TEntity> query = dc.Set<TEntity>();

			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "search")))
			{
				query = query.Where(LINQHelper.GenerateSearchString(typeof(TEntity)), RequestHelper.QueryForm(Request, "search")?.ToLower().Trim());
			}
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "orderby")))
			{
				query = query.OrderBy(CheckOrderBy(RequestHelper.QueryForm(Request, "orderby")));
			}

			query = CustomFilter(dc, query);


			ViewData["orderby"] = RequestHelper.QueryForm(Request, "orderby");
			ViewData["search"] = RequestHelper.QueryForm(Request, "search");

			ViewData["entities"] = new ReadOnlyCollection<TEntity>(query.ToList());

			// The changed id is read once and then removed, so the highlight shows only on the
			// next listing.
			if (Session.GetInt32($"{Name}_changed") != null)
			{
				ViewData["changedId"] = Session.GetInt32($"{Name}_changed");
				Session.Remove($"{Name}_changed");
			}

			RenderView();
		}
	}

	public virtual void View(string entityid)
	{
		if (string.IsNullOrEmpty(TemplatePath))
		{
			TemplatePath = $"~/views/{Name}/form.haml";
		}

		if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
		{
			LayoutPath = "~/views/layouts/page.haml";
		}

		using var dc = new TDataContext();

		TEntity? entity = null;

		try
		{
			// A non-numeric id gives 404. The rethrow below keeps 404s out of the general catch.
			if (!int.TryParse(entityid, out var id))
			{
				throw new AlraNixWebException(404);
			}

			entity = dc.Set<TEntity>().Where("Id = @0", id).FirstOrDefault()
				?? throw new AlraNixWebException(404);

			EntityLoaded(dc, entity);
		}
		catch (AlraNixWebException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// If EntityLoaded throws, entity is already set, so the entity is still rendered along
			// with the recorded exception.
			ViewData.Exceptions.Add(ex);
		}

		if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
		{
			if (entity != null)
			{
				RenderJson(entity);
			}
			else
			{
				// With no entity, JSON callers get an AJAXResult that wraps an out-of-range error
				// instead of a 404 page.
				RenderJson(new AJAXResult(new ArgumentOutOfRangeException(nameof(entityid))));
			}
		}
		else
		{
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab")))
			{
				ViewData["tab"] = RequestHelper.QueryForm(Request, "tab");
			}
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "postback")))
			{
				ViewData["postback"] = RequestHelper.QueryForm(Request, "postback");
			}
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")))
			{
				ViewData["closeaftersave"] = RequestHelper.QueryForm(Request, "closeaftersave");
			}


			ViewData["entity"] = entity;

			RenderView();
		}
	}

	public virtual TEntity? GetEntity(TDataContext dc, int id)
	{
		// Invariant formatting makes, for example, 1234 become "1234", which the string overload
		// parses back.
		return GetEntity(dc, id.ToString(CultureInfo.InvariantCulture));
	}

	public virtual TEntity? GetEntity(TDataContext dc, string id)
	{
		// Empty, non-numeric or zero ids return null; "0" and "abc" both give null. For other ids,
		// Single throws unless exactly one row matches.
		if (string.IsNullOrEmpty(id) || !int.TryParse(id, out var iid) || iid == 0)
		{
			return null;
		}
		else
		{
			return dc.Set<TEntity>().Where("Id=@0", iid).Single();
		}
	}

	protected virtual IQueryable<TEntity> CustomFilter(TDataContext dc, IQueryable<TEntity> query)
	{
		return query;
	}

	/// <summary>
	/// Условие запроса "Поле==значение": поле - свойство сущности, значение передаётся параметром
	/// </summary>
	protected static IQueryable<TEntity> WhereEquals(IQueryable<TEntity> query, string where)
	{
		// The text is split at the first "==" only, so "Name==a==b" gives the field "Name" and the
		// value "a==b". Only a real property name enters the expression text.
		string[] condition = where.Split(new[] { "==" }, 2, StringSplitOptions.None);
		if (condition.Length < 2 || typeof(TEntity).GetProperty(condition[0].Trim()) == null)
		{
			throw new ArgumentException("Неправильное условие отбора.");
		}

		return query.Where(condition[0].Trim() + " == @0", condition[1].Trim());
	}

	/// <summary>
	/// Порядок сортировки запроса "Поле [asc|desc], ...": каждое поле - свойство сущности
	/// </summary>
	protected static string CheckOrderBy(string orderby)
	{
		// For example, "Name desc, Id" passes, but "Name down" or "Name asc x" throws. The input
		// is returned unchanged once it is checked.
		foreach (string s in orderby.Split(','))
		{
			string[] f = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (f.Length == 0 || f.Length > 2 || typeof(TEntity).GetProperty(f[0]) == null || (f.Length == 2 && f[1].ToLower() != "asc" && f[1].ToLower() != "desc"))
			{
				throw new ArgumentException("Неправильный порядок сортировки.");
			}
		}

		return orderby;
	}

	public virtual void RegisterTableScripts()
	{
		// Shared table assets are always registered.
		RegisterScript("table.js", "jquery.multipleselect.js", "jquery.autocomplete.js");
		RegisterStylesheet("autocomplete/autocomplete.css");

		// Per-controller table.js and table.css are added only when the file exists at the mapped
		// path.
		if (File.Exists(MapPath(string.Format(CultureInfo.InvariantCulture, "~/js/{0}/table.js", Name))))
		{
			RegisterScript(string.Format(CultureInfo.InvariantCulture, "{0}/table.js", Name));
		}
		if (File.Exists(MapPath(string.Format(CultureInfo.InvariantCulture, "~/css/{0}/table.css", Name))))
		{
			RegisterStylesheet(string.Format(CultureInfo.InvariantCulture, "{0}/table.css", Name));
		}
	}
}
