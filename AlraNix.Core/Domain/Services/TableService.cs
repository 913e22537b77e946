/*
 * Generic grid service that turns an entity set into a page of formatted rows. Table first
 * initializes the columns and runs the CustomInit and AddCustomColumns hooks. It then filters,
 * sorts, pages and projects the query, and passes it to TableDataService together with the
 * FormatRow and RowAdded delegates that subclasses supply. Subclasses change behaviour by
 * overriding the virtual steps. Delete removes rows by id in a single save.
 */
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using AutoMapper;

namespace AlraNix.Domain.Services
{

    public class TableService<TEntity, TViewModel, TSubmitModel, TInterface>
        : EntityService<TEntity, TViewModel, TSubmitModel, TInterface>
        where TEntity : class, TInterface, IEntity, new()
        where TViewModel : class, TInterface, IEntity, new()
        where TSubmitModel : class, TInterface, IEntity, new()
    {

        protected readonly ITableStateService TableStateService;

        protected readonly TableDataService TableDataService;

        /// <summary>
        /// Row formatter that subclasses assign in their constructor. Table passes it to
        /// GetDataTable.
        /// </summary>
        protected Func<object, TableState, bool, NameValueCollection> FormatRow;

        /// <summary>
        /// Optional per-row callback, also passed to GetDataTable.
        /// </summary>
        protected Action<AlraNixDataContext, TableState, object, DataRow> RowAdded;


        /// <summary>
        /// Default hook that returns the query unfiltered.
        /// </summary>
        protected virtual IQueryable<TEntity> Filter(TableState tableState, IQueryable<TEntity> query)
        {
            return query;
        }

        public TableService(
            AlraNixDataContext dc,
            ITableStateService tableStateService,
            IMapper mapper
            ) : base(dc, mapper)
        {
            this.TableStateService = tableStateService;
            this.TableDataService = new TableDataService();
        }

        public TableData Table(TableState tableState)
        {
            this.TableStateService.InitColumns(tableState.Columns, tableState.State);

            CustomInit(tableState);

            AddCustomColumns(tableState);

            IQueryable<TEntity> query = _dc.Set<TEntity>().AsQueryable();

            TableData tableData = new TableData
            {
                TableState=tableState,
                PageSize=tableState.PageSize,
                Page=tableState.Page,
                Filter=new Filter<TEntity>()
            };
            // Filtering comes before ordering and paging, so the count and the page are taken from
            // the filtered rows.
            query=Filter(tableData.TableState, query);

            query=Order(query, tableState);

            query=Paginate(tableData, query);

            // Subclasses may project the rows to another shape, which is why the result is an
            // untyped IQueryable.
            var result = ConvertQueryToResult(query);

            tableData.Data=TableDataService.GetDataTable(_dc, result, tableState, excel: false,
                FormatRow, RowAdded);
            return tableData;
        }

        public virtual IQueryable ConvertQueryToResult(IQueryable<TEntity> query)
        {
            return query;
        }

        protected virtual void CustomInit(TableState tableState)
        {
        }

        protected virtual void AddCustomColumns(TableState tableState)
        {
        }

        /// <summary>
        /// Builds a query for the matching ids and removes those rows. Ids that match no row are
        /// ignored.
        /// </summary>
        public virtual void Delete(int[] ids)
        {
            _dc.Set<TEntity>()
                .RemoveRange(_dc.Set<TEntity>()
                    .Where(e => ids.Contains(e.Id)));
            _dc.SubmitChanges();
        }


        /// <summary>
        /// Example: Count 45 and PageSize 20 give PageCount ceil(2.25) = 3, and a requested Page of
        /// 5 is reset to 1. When Count is not above PageSize, PageCount is not set here. A PageSize
        /// of 0 or less skips Skip/Take and returns every row.
        /// </summary>
        protected virtual IQueryable<TEntity> Paginate(IPagination tableData, IQueryable<TEntity> query)
        {
            if(query==null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            // Runs a count query against the database before the page is cut.
            tableData.Count=query.Count();
            if(tableData.Count>tableData.PageSize)
            {
                tableData.PageCount=(int)Math.Ceiling(tableData.Count/(double)tableData.PageSize);
            }
            if(tableData.Page>tableData.PageCount||tableData.Page<=0)
            {
                tableData.Page=1;
            }
            if(tableData.PageSize>0)
            {
                query=query
                    .Skip((tableData.Page-1)*tableData.PageSize)
                    .Take(tableData.PageSize);
            }
            return query;
        }

        protected virtual IQueryable<TEntity> Order(IQueryable<TEntity> query, TableState tableState)
        {
            // The "tb_orderby" state value is a Dynamic LINQ ordering string such as "Name desc".
            // When it is empty, the query keeps the database order.
            string orderBy = tableState.State["tb_orderby"];
            if(string.IsNullOrEmpty(orderBy))
            {
                return query;
            }
            query=query.OrderBy(orderBy);
            return query;
        }


    }


}
