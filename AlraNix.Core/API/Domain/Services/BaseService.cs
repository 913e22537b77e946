/*
 * Keeps paging state for services: the setters clamp page and page size, and Paginate derives the
 * page count and resets an out-of-range page to the first.
 */
using System;

namespace AlraNix.API.Domain.Services
{
    public class BaseService
    {
        private int _page;
        private int _pageSize;

        public int Count { get; set; }

        public int Page
        {
            get
            {
                return this._page;
            }
            set
            {
                this._page = value > 0 ? value : 1;
            }
        }

        public int PageSize
        {
            get
            {
                return this._pageSize;
            }
            set
            {
                // Caps at 2000, and zero or negative values fall back to 25.
                this._pageSize = value > 2000 ? 2000 : value < 1 ? 25 : value;
            }
        }

        public int PageCount { get; set; }

        public int CountOnPage { get; set; }

        public void Paginate(int count, int pagesize, int page)
        {
            this.Count = count;
            this.PageSize = pagesize;
            // Reads the clamped PageSize. For example, count 95 and size 20 give ceil(4.75) = 5
            // pages, while count 0 still gives 1.
            this.PageCount = this.Count > this.PageSize
                                ? (int)Math.Ceiling(((double)this.Count) / this.PageSize)
                                : 1;
            // A request for page 7 of 5 goes back to page 1, and page 0 becomes 1 through the
            // setter.
            this.Page = page > this.PageCount ? 1 : page;
            this.CountOnPage = 0;
        }
    }
}
