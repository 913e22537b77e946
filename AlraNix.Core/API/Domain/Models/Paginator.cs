using AlraNix.API.Domain.Models.Views;

namespace AlraNix.API.Domain.Models
{
    /// <summary>
    /// Пагинатор в одном объекте
    /// </summary>
    public struct Paginator
    {
        /// <summary>
        /// Всего объектов
        /// </summary>
        public int? Count;

        /// <summary>
        /// Номер страницы, 0 - нет пагинации
        /// </summary>
        public int Page;

        /// <summary>
        /// Null when the total is not computed.
        /// </summary>
        public int? PageCount;

        public int PageSize;

        /// <summary>
        /// Items actually on this page, which can be below PageSize on the last page.
        /// </summary>
        public int CountOnPage;

        /// <summary>
        /// Есть ли ещё страницы
        /// </summary>
        public bool? HasNextPage;
    }
}
