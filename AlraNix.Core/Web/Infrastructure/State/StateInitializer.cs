/*
 * Saves per-user grid state as a compressed, URL-encoded "key=value&" string in the
 * SerializedStates table and rebuilds it as a NameValueCollection. SetState filters the incoming
 * collection and hands it to SetColumnsWidthState, which writes a separate row whose key ends in
 * "_gridColumnWidth", or to SetFilterState, which writes the main row. GetState reads the main
 * row, falling back to a cookie, then appends the width row or width cookie and splits the
 * combined text on '&'. Literal '&' in values is stored as "%26" and restored on reading.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Common.Helpers;

namespace AlraNix.Web.Infrastructure.State
{
    public class StateInitializer
    {
        /// <summary>
        /// Inserts or updates the width row, keeping only the "tb_widthcolumns" entry; if that key
        /// is absent, a compressed empty string is stored, replacing any earlier widths.
        /// </summary>
        public static void SetColumnsWidthState(string applicationName, string stateKey, NameValueCollection state, int userId)
        {
            string dbWdKey = string.Format("{0}_{1}_{2}_gridColumnWidth", applicationName, stateKey, userId);
            using var stateContext = new AlraNixDataContext();
            var serializedWdState = stateContext.SerializedStates.FirstOrDefault(ss => ss.Key == dbWdKey);
            if (serializedWdState == null)
            {
                serializedWdState = new SerializedState();
                stateContext.SerializedStates.Add(serializedWdState);
            }
            serializedWdState.Key = dbWdKey;
            string serializedWdStateStr = string.Empty;
            if (state.AllKeys.Contains("tb_widthcolumns"))
            {
                var stateStrWd = new StringBuilder();
                // For a value "a&b" this builds "tb_widthcolumns=a%26b&", then URL-encodes the
                // whole string; GetState appends the decoded text straight after the main state,
                // so the pair needs its own separator.
                stateStrWd.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "tb_widthcolumns={0}&", Convert.ToString(state["tb_widthcolumns"]).Replace("&", "%26"));
                serializedWdStateStr = System.Web.HttpUtility.UrlEncode(stateStrWd.ToString());
            }
            else
            {
                serializedWdStateStr = string.Empty;
            }
            serializedWdStateStr = StringCompressionHelper.Compress(serializedWdStateStr);
            // The "cmp" prefix tells GetState to drop three characters and decompress before
            // URL-decoding.
            serializedWdStateStr = ("cmp") + serializedWdStateStr;
            serializedWdState.Value = serializedWdStateStr;
            stateContext.SubmitChanges();
        }
        /// <summary>
        /// The lookup matches either the plain key or its MD5 hex form, but the row is always saved
        /// back under the plain key.
        /// </summary>
        public static void SetFilterState(string applicationName, string stateKey, StringBuilder serializedState, int userId)
        {
            string dbKey = string.Format("{0}_{1}_{2}", applicationName, stateKey, userId);
            string encryptedKey = MD5Encode(dbKey);
            var serializedStateStr = System.Web.HttpUtility.UrlEncode(serializedState.ToString());
            serializedStateStr = ("cmp") + StringCompressionHelper.Compress(serializedStateStr);
            using (var stateContext = new AlraNixDataContext())
            {
                var existsState = stateContext.SerializedStates.FirstOrDefault(ss => ss.Key == encryptedKey || ss.Key == dbKey);
                if (existsState == null)
                {
                    existsState = new SerializedState();
                    stateContext.SerializedStates.Add(existsState);
                }
                existsState.Key = dbKey;
                existsState.Value = serializedStateStr;
                stateContext.SubmitChanges();
            }
        }

        /// <summary>
        /// Only one of the two rows is written per call, chosen by isColumnsWidth.
        /// </summary>
        public static void SetState(string stateKey, NameValueCollection state, int userId, string[] excludeList = null, bool isColumnsWidth = false)
        {
            excludeList ??= new string[] { };

            string applicationName = ApplicationHelper.GetAppName();

            // A null collection returns without touching the database.
            if (null == state)
                return;

            var serializedStateForms = new StringBuilder();
            foreach (string key in state.AllKeys)
            {
                if (excludeList.Contains(key))
                    continue;
                if (state[key] == null)
                    continue;

                // Prefix checks ignore case, so "ftt" and "FTT" are both skipped when the value is
                // "0".
                if (key.StartsWith("FTT", StringComparison.OrdinalIgnoreCase) && state[key].Equals("0"))
                    continue;

                if (key.StartsWith("FLT", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(state[key]))
                    continue;

                // Width keys never enter the main state string; they are stored only through
                // SetColumnsWidthState.
                if (key.StartsWith("tb_widthcolumns", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Escaping '&' as "%26" keeps it from being read as a pair separator when GetState
                // splits the text.
                serializedStateForms.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}={1}&", key, Convert.ToString(state[key]).Replace("&", "%26"));
            }

            if (isColumnsWidth)
                SetColumnsWidthState(applicationName, stateKey, state, userId);
            else
                SetFilterState(applicationName, stateKey, serializedStateForms, userId);
        }

        /// <summary>
        /// Returns null when there is neither a stored row nor a cookie for the main state, or when
        /// the combined text ends up empty.
        /// </summary>
        public static NameValueCollection GetState(string stateKey, int userId)
        {
            string applicationName = ApplicationHelper.GetAppName();
            string serializedState = string.Empty;
            string dbKey = string.Format("{0}_{1}_{2}", applicationName, stateKey, userId);
            string encryptedKey = MD5Encode(dbKey);

            // Try to find state in the database first
            SerializedState ss = null;
            using (var stateContext = new AlraNixDataContext())
            {
                ss = stateContext.SerializedStates.FirstOrDefault(obj => obj.Key == encryptedKey || obj.Key == dbKey);
            }

            if (ss != null)
            {
                // Decoding runs in reverse of storing: strip "cmp", decompress, then URL-decode.
                // Values without the prefix are only URL-decoded.
                serializedState = System.Web.HttpUtility.UrlDecode(ss.Value.StartsWith("cmp") ? StringCompressionHelper.Decompress(ss.Value.Substring(3)) : ss.Value);
            }
            else
            {
                // The cookie name joins the application name and stateKey with no separator and no
                // user id.
                if (Helpers.AppServicesHelper.HttpContext_Current.Request.Cookies[string.Format("{0}{1}", applicationName, stateKey)] == null)
                    return null;
                var cookieState = Helpers.AppServicesHelper.HttpContext_Current.Request.Cookies[string.Format("{0}{1}", applicationName, stateKey)];
                serializedState = System.Web.HttpUtility.UrlDecode(cookieState.StartsWith("cmp") ? StringCompressionHelper.Decompress(cookieState.Substring(3)) : cookieState);
            }

            string dbWdKey = string.Format("{0}_{1}_{2}_gridColumnWidth", applicationName, stateKey, userId);
            ss = null;
            using (var stateContext = new AlraNixDataContext())
            {
                ss = stateContext.SerializedStates.FirstOrDefault(obj => obj.Key == dbWdKey);
            }

            if (ss != null)
            {
                var serState = ss.Value.StartsWith("cmp") ? StringCompressionHelper.Decompress(ss.Value.Substring(3)) : ss.Value;
                serializedState += System.Web.HttpUtility.UrlDecode(serState);
            }
            else
            {
                // The width cookie is named from stateKey alone and is URL-decoded without any
                // decompression step.
                var wdCookieValue = Helpers.AppServicesHelper.HttpContext_Current.Request.Cookies[string.Format("{0}_gridColumnWidth", stateKey)];
                if (wdCookieValue != null)
                    serializedState += System.Web.HttpUtility.UrlDecode(wdCookieValue);
            }

            if (string.IsNullOrEmpty(serializedState))
                return null;

            var collection = new NameValueCollection();
            foreach (string pair in serializedState.Split('&'))
            {
                // Pairs with no '=' or ending in '=' are dropped, so "a=" is lost; "a=b=c" splits
                // at the first '=' and gives key "a" the value "b=c".
                if (!string.IsNullOrEmpty(pair) && (pair.IndexOf('=') >= 0) && (pair.IndexOf('=') != pair.Length - 1))
                {
                    // The indexer overwrites duplicate keys, so a width pair appended later
                    // replaces an earlier pair with the same key.
                    collection[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1).Replace("%26", "&");
                }
            }
            return collection;
        }

        /// <summary>
        /// Returns the MD5 hash as 32 lowercase hex digits, or "" for null or empty input.
        /// ASCIIEncoding turns non-ASCII characters into '?' before hashing.
        /// </summary>
        private static string MD5Encode(string source)
        {
            if (string.IsNullOrEmpty(source))
                return "";

            System.Text.Encoding ascii = new System.Text.ASCIIEncoding();
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(ascii.GetBytes(source));

            string result = "";

            for (int i = 0; i < 16; i++)
            {
                result += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:x02}", hash[i]);
            }
            return result;
        }
    }
}
