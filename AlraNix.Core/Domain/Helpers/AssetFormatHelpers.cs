/*
 * Builds display names for assets, optionally prefixed with an inventory number in the form
 * "number: name", and caps the result at 1000 characters.
 */
using System.Text;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Форматирование имён оборудования
    /// </summary>
    public static class AssetFormatHelpers
    {

        /// <summary>
        /// Отобразить имя оборудования в привычном формате
        /// </summary>
        public static string GenerateAssetName(string assetFullName, string inventoryNumber = null)
        {
            var sb = new StringBuilder();
            // A name counts as missing when it is blank after trimming or is exactly an empty
            // normal span. assetFullName must not be null, because Trim is called on it. Example:
            // number INV-7 with name Printer gives "INV-7: Printer"; with a blank name it gives
            // just "INV-7".
            var hasName = (!string.IsNullOrEmpty(assetFullName.Trim()) && assetFullName != "<span class=\"normal\"></span>");
            if (!string.IsNullOrEmpty(inventoryNumber))
            {
                sb.Append(inventoryNumber);
                if (hasName)
                {
                    sb.Append(": ");
                }
            }


            if (hasName)
            {
                sb.Append(assetFullName);
            }
            // Results over 1000 characters are cut to 996 characters plus three dots, 999 in
            // total.
            return sb.Length > 1000 ? sb.ToString().Substring(0, 996) + "..." : sb.ToString();
        }


        /// <summary>
        /// Отобразить имя оборудования в привычном формате
        /// </summary>
        public static string GenerateAssetFullName(bool inventoryNumberInName, string name, string assetInventoryNumber = null)
        {
            var sb = new StringBuilder();
            if (inventoryNumberInName)
            {
                var hasName = (!string.IsNullOrEmpty(name.Trim()) && name != "<span class=\"normal\"></span>");
                if (!string.IsNullOrEmpty(assetInventoryNumber))
                {
                    sb.Append(assetInventoryNumber);
                    if (hasName)
                    {
                        sb.Append(": ");
                    }
                }
                if (hasName)
                {
                    sb.Append(name);
                }
            }
            else
            {
                // Without the inventory-number flag, the name is appended as given, with no
                // blank-name check.
                sb.Append(name);
            }


            return sb.Length > 1000 ? sb.ToString().Substring(0, 996) + "..." : sb.ToString();
        }
    }
}
