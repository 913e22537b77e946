namespace AlraNix.Domain.ViewModels;

using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Helpers;

using Domain.Models;

using Enums;
using Helpers;

/// <summary>
/// The task field value view.
/// </summary>
public class TaskFieldValueView
{
    /// <summary>
    /// The en-US culture used for numeric values.
    /// </summary>
    private static readonly System.Globalization.CultureInfo EnUsCulture = new System.Globalization.CultureInfo("en-US");

    /// <summary>
    /// Gets or sets the field id.
    /// </summary>
    public int FieldId { get; set; }

    /// <summary>
    /// Gets or sets the bit value.
    /// </summary>
    public bool? BitValue { get; set; }

    /// <summary>
    /// Gets or sets the numeric value.
    /// </summary>
    public decimal? NumericValue { get; set; }

    /// <summary>
    /// Gets or sets the string value.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Gets or sets the date value.
    /// </summary>
    public System.DateTime? DateValue { get; set; }

    /// <summary>
    /// Gets or sets the combobox id.
    /// </summary>
    public int? ComboboxId { get; set; }

    /// <summary>
    /// Gets or sets the delete date.
    /// </summary>
    public System.DateTime? DeleteDate { get; set; }

    /// <summary>
    /// Converts task field values to the view.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    public static explicit operator TaskFieldValueView(TaskFieldValues source)
    {
        return new TaskFieldValueView
        {
            FieldId = source.FieldId,
            BitValue = source.BitValue,
            ComboboxId = source.ComboboxId,
            DateValue = source.DateValue,
            DeleteDate = source.DeleteDate,
            NumericValue = source.NumericValue,
            Value = source.Value
        };
    }

    /// <summary>
    /// Gets the id and display value of the field.
    /// </summary>
    /// <param name="fieldType">
    /// The field type.
    /// </param>
    /// <param name="TaskTypeFieldFiles">
    /// The task type field files.
    /// </param>
    /// <param name="FieldCombBoxs">
    /// The field comboboxes.
    /// </param>
    /// <param name="displayType">
    /// The display type.
    /// </param>
    /// <param name="localTimeZone">
    /// The local time zone.
    /// </param>
    /// <returns>
    /// The <see cref="IdValue"/>.
    /// </returns>
    public IdValue GetIdValue(FieldType fieldType, IList<TaskFileView> TaskTypeFieldFiles, IEnumerable<TaskTypeComboboxViewModel> FieldCombBoxs, FieldDisplayType displayType, string localTimeZone)
    {
        // View mode drops the per-file delete link from the file list.
        var isView = displayType == FieldDisplayType.View;
        var idValue = new IdValue { Id = FieldId, Value = "" };

        // Hidden fields return the field id with an empty value, so nothing of the stored value
        // reaches the page.
        if (displayType == FieldDisplayType.None)
        {
            return idValue;
        }

        if (fieldType == FieldType.File)
        {
            // Files marked deleted are left out, and only files tied to this field id are listed.
            var files = TaskTypeFieldFiles.Where(f => f.FieldId == FieldId && !f.IsDeleted);
            var builder = new StringBuilder();
            builder.Append("<ul class=\"items\">");
            foreach (var file in files)
            {
                var lightbox = string.Empty;
                // The file name is HTML-encoded once and reused in the link text and the lightbox
                // title; the raw name is used only for the extension check.
                var htmlName = System.Net.WebUtility.HtmlEncode(file.Name);
                var lowerName = file.Name.ToLower();
                // The extension check is case-insensitive because the name is lowered first; e.g.
                // "SCAN.PDF" opens in the lightbox, while ".webp" or ".svg" falls back to a plain
                // link.
                if (lowerName.EndsWith(".jpg") || lowerName.EndsWith(".gif") || lowerName.EndsWith(".png") || lowerName.EndsWith(".bmp") || lowerName.EndsWith(".jpeg") || lowerName.EndsWith(".ico") || lowerName.EndsWith(".pdf"))
                {
                    lightbox = string.Format("data-lightbox = \"{0}\" data-title = \"{1}\"", FieldId, htmlName);
                }

                // The delete link calls the client-side block for "field" plus the field id, so
                // that block name must match the one the form script registers.
                var deleteLink = !isView
                    ? $"<a class=\"noul\" href=\"#\" onclick=\"GLOBAL_taskFormHubObserver.getBlocks()['field{FieldId}'].removeAdditionalFile({file.Id}); return false;\"><img src = \"img/trash.gif\" title=\"{ResourceHelper.GeneralResource("Common.Delete")}\" /></a>"
                    : string.Empty;

                builder.AppendFormat(
                    "<li class=\"file\" id=\"filefield{0}\"><a class=\"noul\" fileid=\"{0}\" fieldid=\"{2}\" {3} href=\"task/viewfile/{0}\">{1}</a>{4}</li>",
                    file.Id,
                    htmlName,
                    FieldId,
                    lightbox,
                    deleteLink);
            }

            builder.Append("</ul>");
            idValue.Value = builder.ToString();
            return idValue;
        }

        switch (fieldType)
        {
            case FieldType.String:
            case FieldType.Text:
                idValue.Value = Value;
                break;
            case FieldType.Numeric:
                // The number is first formatted with en-US and at most five decimals, then handed
                // to the local formatter; e.g. 1234.5 becomes "1234.5" before localisation, and
                // 0.123456 rounds to "0.12346".
                idValue.Value = (NumericValue.HasValue
                    ? FormatHelper.ToLocalNumberOrEmptyString(NumericValue.Value.ToString("0.#####", EnUsCulture))
                    : null) ?? string.Empty;
                break;
            case FieldType.Date:
                // A null date gives an empty string; the time zone conversion is only applied when
                // a zone name is given.
                var date = (DateValue.HasValue ? FormatHelper.ToDateString(DateValue.Value) : null) ?? string.Empty;
                idValue.Value = string.IsNullOrEmpty(localTimeZone) ? date : FormatHelper.ToUserTimeZone(date, localTimeZone);
                break;
            case FieldType.Bool:
                // A false or null bit leaves the display name empty, while Value still carries
                // "False" so the form can bind it.
                idValue.Name = BitValue == true ? ResourceHelper.GeneralResource("Common.Yes") : string.Empty;
                idValue.Value = BitValue == true ? bool.TrueString : bool.FalseString;
                break;
            case FieldType.Select:
                // Value carries the combobox id as text; Name falls back to empty when no listed
                // combobox has that id.
                idValue.Value = ComboboxId?.ToString() ?? string.Empty;
                idValue.Name = FieldCombBoxs.FirstOrDefault(p => p.Id == ComboboxId)?.Name ?? string.Empty;
                break;
            default:
                idValue.Value = Value ?? string.Empty;
                break;
        }

        return idValue;
    }
}
