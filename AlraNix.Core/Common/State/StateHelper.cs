using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlraNix.Common.State
{
    /// <summary>
    /// Helper для работы с состояниями.
    /// </summary>
    public static class StateHelper
    {
        #region Public methods

        /// <summary>
        /// Десериализация состояния. Преобразование из строки в NameValueCollection.
        /// </summary>
        /// <param name="filter">Фильтр. Строка формата oldState={0}&newState={1}.
        /// Важно, что фильтр - строка, содержащая данные для переключения без начального "?" или "&".</param>
        /// <returns>NameValueCollection.</returns>
        /// <remarks>В строке фильтра не может содержаться "&", т.к. он является разделителем состояний. Поэтому для него заменяют на "&&".</remarks>
        public static NameValueCollection DeserializeState(string filter)
        {
            var fncollection = new NameValueCollection();
            // A doubled "&&" is escaped before splitting, so values can contain "&". Any literal
            // "%26" in the input also becomes "&".
            var allItems = filter.Replace("&&", "%26%26").Split('&');
            foreach (var item in allItems)
            {
                // Items without "=" or ending in "=" are skipped, so empty values do not
                // round-trip. A repeated key keeps its last value.
                if (!string.IsNullOrEmpty(item) && item.IndexOf('=') >= 0 && item.IndexOf('=') != (item.Length - 1))
                    fncollection[item.Substring(0, item.IndexOf('='))] = item.Substring(item.IndexOf('=') + 1).Replace("%26", "&");
            }
            return fncollection;
        }

        /// <summary>
        /// Сериализация состояния. Преобразование из NameValueCollection в String.
        /// </summary>
        /// <param name="state">NameValueCollection состояние.</param>
        /// <param name="excludeStateKeys">Ключи, которые следует исключить.</param>
        /// <returns>Строка формата oldState={0}&newState={1}.</returns>
        /// <remarks>Если в параметрах встречается символ "&", он заменяется на "%26".</remarks>
        public static string SerializeState(NameValueCollection state, IEnumerable<string> excludeStateKeys)
        {
            if (state == null)
                return string.Empty;

            var sb = new StringBuilder();
            // excludeStateKeys must not be null.
            foreach (var key in state.AllKeys.Where(k => !excludeStateKeys.Contains(k)))
            {
                if (state[key] == null)
                    continue;

                // An FTT value of "0" and an empty FLT value are treated as defaults and left out
                // to keep the string short.
                if (key.StartsWith("FTT", StringComparison.OrdinalIgnoreCase) && state[key].Equals("0"))
                    continue;

                if (key.StartsWith("FLT", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(state[key]))
                    continue;

                // Each pair ends with "&", so the result has a trailing separator, which
                // DeserializeState ignores.
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}&", key, (Convert.ToString(state[key]) ?? string.Empty).Replace("&", "%26"));
            }
            return sb.ToString();
        }
        #endregion Public methods
    }
}
