/*
 * Holds the CSS class string passed to a filter condition; IsAdditional is true when it contains
 * "additional" in any letter case, so "wide Additional" counts and null or empty does not.
 */
namespace AlraNix.Common.Filter
{
    /// <summary>
    /// Базовый фильтр - добавляет поле "дополнительный" в конструктор фильтра
    /// </summary>
    public class BaseFilterCondition
    {
        protected readonly string _classes;

        public bool IsAdditional
        {
            get
            {
                return !string.IsNullOrEmpty(_classes)
                       && _classes.ToUpper().Contains("ADDITIONAL");
            }
        }

        public BaseFilterCondition()
        {
        }

        public BaseFilterCondition(string classes)
        {
            _classes = classes;
        }
    }
}
