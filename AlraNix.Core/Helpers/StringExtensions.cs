/*
 * String extension helpers for Base64 encoding and decoding, punctuation stripping,
 * Cyrillic-to-Latin transliteration, case-insensitive matching with a leading or trailing '*', and
 * parsing text into an XElement. Base64 uses an optional named text encoding and defaults to
 * UTF-8. Each method works only on its arguments and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AlraNix.Helpers
{
    public static class StringExtensions
    {
        public static string ToBase64String(this string plainText, string encoding = null)
        {
            byte[] plainTextBytes;
            // The name is passed to Encoding.GetEncoding, which throws for unknown names. Decode
            // with the same name to get the original text back.
            if (!string.IsNullOrEmpty(encoding))
            {
                plainTextBytes = Encoding.GetEncoding(encoding).GetBytes(plainText);
            }
            else
            {
                plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            }

            return Convert.ToBase64String(plainTextBytes);
        }

        public static string FromBase64String(this string base64EncodedString, string encoding = null)
        {
            // Throws FormatException when the input is not valid Base64.
            byte[] base64EncodedBytes = Convert.FromBase64String(base64EncodedString);

            if (!string.IsNullOrEmpty(encoding))
            {
                return Encoding.GetEncoding(encoding).GetString(base64EncodedBytes);
            }

            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string AlphaNumeric(this string sourceString)
        {
            // Inside the character class the '|' separators are literal, so pipes are removed
            // along with the other listed symbols. Letters, digits and spaces survive, so "a-b_c.d
            // e" becomes "abcd e".
            string pattern = "[\\<|\\>|\\\\|\\*|\\+|\\?|\\||\\{|\\[|\\(|\\)|\\^|\\$|.|\\,|\\#|\\'|\\/|\\;|\\:|\\!|\\@|\\%|\\&|\\-|\\=|\\`|\\~|_|\\\"]";
            return Regex.Replace(sourceString, pattern, "");
        }

        public static string Translit(this string sourceString)
        {
            // The table is rebuilt on every call, and each entry costs one full Replace pass over
            // the string.
            Dictionary<string, string> Table_Translit = new Dictionary<string, string>();
            Table_Translit.Add("а", "a");
            Table_Translit.Add("б", "b");
            Table_Translit.Add("в", "v");
            Table_Translit.Add("г", "g");
            Table_Translit.Add("д", "d");
            Table_Translit.Add("е", "e");
            Table_Translit.Add("ё", "yo");
            Table_Translit.Add("ж", "zh");
            Table_Translit.Add("з", "z");
            Table_Translit.Add("и", "i");
            Table_Translit.Add("й", "j");
            Table_Translit.Add("к", "k");
            Table_Translit.Add("л", "l");
            Table_Translit.Add("м", "m");
            Table_Translit.Add("н", "n");
            Table_Translit.Add("о", "o");
            Table_Translit.Add("п", "p");
            Table_Translit.Add("р", "r");
            Table_Translit.Add("с", "s");
            Table_Translit.Add("т", "t");
            Table_Translit.Add("у", "u");
            Table_Translit.Add("ф", "f");
            Table_Translit.Add("х", "h");
            Table_Translit.Add("ц", "c");
            Table_Translit.Add("ч", "ch");
            Table_Translit.Add("ш", "sh");
            Table_Translit.Add("щ", "sch");
            Table_Translit.Add("ъ", "j");
            Table_Translit.Add("ы", "i");
            Table_Translit.Add("ь", "j");
            Table_Translit.Add("э", "e");
            Table_Translit.Add("ю", "yu");
            Table_Translit.Add("я", "ya");
            Table_Translit.Add("А", "A");
            Table_Translit.Add("Б", "B");
            Table_Translit.Add("В", "V");
            Table_Translit.Add("Г", "G");
            Table_Translit.Add("Д", "D");
            Table_Translit.Add("Е", "E");
            Table_Translit.Add("Ё", "Yo");
            Table_Translit.Add("Ж", "Zh");
            Table_Translit.Add("З", "Z");
            Table_Translit.Add("И", "I");
            Table_Translit.Add("Й", "J");
            Table_Translit.Add("К", "K");
            Table_Translit.Add("Л", "L");
            Table_Translit.Add("М", "M");
            Table_Translit.Add("Н", "N");
            Table_Translit.Add("О", "O");
            Table_Translit.Add("П", "P");
            Table_Translit.Add("Р", "R");
            Table_Translit.Add("С", "S");
            Table_Translit.Add("Т", "T");
            Table_Translit.Add("У", "U");
            Table_Translit.Add("Ф", "F");
            Table_Translit.Add("Х", "H");
            Table_Translit.Add("Ц", "C");
            Table_Translit.Add("Ч", "Ch");
            Table_Translit.Add("Ш", "Sh");
            Table_Translit.Add("Щ", "Sch");
            Table_Translit.Add("Ъ", "J");
            Table_Translit.Add("Ы", "I");
            Table_Translit.Add("Ь", "J");
            Table_Translit.Add("Э", "E");
            Table_Translit.Add("Ю", "Yu");
            Table_Translit.Add("Я", "Ya");

            var result = sourceString;

            // The order of the passes does not matter, because every replacement is Latin and
            // never contains another key. For example, "Щука" becomes "Schuka".
            foreach (var item in Table_Translit)
            {
                result = result.Replace(item.Key, item.Value);
            }

            return result;
        }

        public static bool WildcardedContains(this string source, string searchString)
        {
            string left = "";
            string right = "";
            // Traced cases: "*abc*" sets both left and right to "abc" and tests containment,
            // "abc*" tests a prefix, "*abc" tests a suffix, and no stars tests whole-string
            // equality. All of them ignore case.
            if (searchString.StartsWith("*"))
            {
                right = searchString.Substring(1, searchString.Length - 1);
            }

            if (searchString.EndsWith("*"))
            {
                left = searchString.Substring(0, searchString.Length - 1);
            }

            // Stars inside the pattern are dropped rather than matched, so "a*c" only equals "ac"
            // and a lone "*" matches only an empty source.
            left = left.Replace("*", "");
            right = right.Replace("*", "");
            searchString = searchString.Replace("*", "");

            if (!string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right))
            {
                if (source.ToLowerInvariant().Contains(searchString.ToLowerInvariant()))
                    return true;
            }
            else if (!string.IsNullOrWhiteSpace(left) || !string.IsNullOrWhiteSpace(right))
            {
                // One side is empty here, and StartsWith or EndsWith with an empty string is
                // always true, so only the non-empty side limits the match.
                if (source.StartsWith(left, StringComparison.InvariantCultureIgnoreCase) && source.EndsWith(right, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            else
            {
                if (source.Equals(searchString, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }
        
        public static XElement ToXml(this string strXml)
        {
            // Blank input yields null, and malformed XML throws from XElement.Parse.
            if (!string.IsNullOrWhiteSpace(strXml))
            {
                return XElement.Parse(strXml);
            }

            return null;
        }
    }
}
