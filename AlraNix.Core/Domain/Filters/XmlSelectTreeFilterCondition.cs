/*
 * Filters tasks of one task type by a tree-structured combo-box attribute, and renders the HTML
 * controls for choosing that condition. The constructor splits a combined key into a column, a
 * task type id and a field id. Those three parts then name the operator select and the value
 * select in Render, Init and ToString, so a submitted form is read back only when all of them use
 * the same values. Init reads the chosen operator and the comma-separated paths from the request.
 * Filter matches the task's numeric attribute against the combo-box entry paths, and Render
 * rebuilds the controls with the current choice selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using AlraNix.Common.Helpers;
using AlraNix.Common.Filter;
using static AlraNix.Web.Toolkit.HtmlHelper;

namespace AlraNix.Domain.Filters;

#nullable enable

public class XmlSelectTreeFilterCondition : BaseFilterCondition, IFilterCondition<Models.Task>
{
    #region Поля и свойства
    /// <summary>
    /// Column part of the key; changing it through Column also changes the form field names used by
    /// Render, Init and ToString.
    /// </summary>
    private string? _column;
    /// <summary>
    /// Столбец для фильтрации
    /// </summary>
    public string? Column
    {
        get { return _column; }

        set { _column = value; }
    }
    private readonly string _caption;
    /// <summary>
    /// Активен ли фильтр
    /// </summary>
    public bool Active
    {
        // Operators 5 (defined) and 6 (undefined) need no value; operators 1–4 count only with a
        // non-empty value, and 0 or a negative code means no operator was chosen.
        get { return _type == 5 || _type == 6 || (_type > 0 && !string.IsNullOrEmpty(_value)); }
    }

    /// <summary>
    /// Значение для фильтрации
    /// </summary>
    private string? _value;


    /// <summary>
    /// Справочник, из которого берутся данные
    /// </summary>
    private readonly IQueryable<Models.TaskTypeComboBox> _dictionary;

    /// <summary>
    /// Идентификатор
    /// </summary>
    private int _fieldId;
    /// <summary>
    /// Both ids come from the key parsed in the constructor and stay 0 if their part is not an
    /// integer; every filtering branch keeps only tasks of _taskTypeId and reads attribute
    /// _fieldId.
    /// </summary>
    private int _taskTypeId;

    private readonly Models.AlraNixDataContext _dc;

    /// <summary>
    /// Типы операторов в фильтре
    /// </summary>
    private readonly string[] _types = new string[]
    {
        Resource("Filter", "Equal", "равно"),
        Resource("Filter", "EqualOrChild", "равно или дочернее"),
        Resource("Filter", "IsIn", "входит в"),
        Resource("Filter", "NotIsIn", "не входит в"),
        Resource("Filter", "Defined", "задано"),
        Resource("Filter", "Undefined", "не задано")
    };

    /// <summary>
    /// тип оператора в фильтре по данным из <see cref="_types"/>
    /// </summary>
    private int _type;

    #endregion

    /// <summary>
    /// The column argument is a combined key, e.g. "Attr_12_34" gives column "Attr", task type 12
    /// and field 34; a key with fewer than three parts makes ParseInitialData throw on the index
    /// access.
    /// </summary>
    public XmlSelectTreeFilterCondition(Models.AlraNixDataContext dc, string column, string caption, IQueryable<Models.TaskTypeComboBox> dictionary, string classes) : base(classes)
    {
        _caption = caption;
        ParseInitialData(column);
        _dictionary = dictionary;
        _dc = dc;
    }
    public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list)
    {
        // Undefined: tasks of this type whose numeric attribute is null; any _value is ignored.
        if (_type == 6)
        {
            return list.Where(x => x.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(x.Id, _fieldId) == null);
        }

        if (_type == 5)
        {
            return list.Where(x => x.TypeId == _taskTypeId && _dc.uf_GetNumericTaskAttribute(x.Id, _fieldId) != null);
        }

        // No operator, or operators 1–4 without a value, leave the list unfiltered.
        if (_type < 1 || string.IsNullOrEmpty(_value))
        {
            return list;
        }

        // _value holds comma-separated paths, e.g. "01,0203" gives two ids.
        string[] ids = _value.Split(',');

        if (_type <= 2)
        {
            if (ids.Length == 0)
            {
                return list;
            }

            // Equal compares only against the first selected path, so for "01,0203" only "01" is
            // used. The Any check before First keeps First from failing when the attribute matches
            // no entry; Id is cast to float to compare with the numeric attribute.
            if (_type == 1)
            {
                return list
                    .Select(task => new { task, par = _dc.uf_GetNumericTaskAttribute(task.Id, _fieldId) })
                    .Where(h => h.task.TypeId == _taskTypeId
                             && h.par != null
                             && _dc.TaskTypeComboBoxes.Any(c => (float)c.Id == h.par)
                             && _dc
                                .TaskTypeComboBoxes
                                .Where(c => (float)c.Id == h.par)
                                .First()
                                .Path == ids[0])
                    .Select(h => h.task);
            }

            // Equal or child: a prefix match on the first path, so "01" matches both "01" and
            // "0103".
            return list
                .Select(task => new { task, par = _dc.uf_GetNumericTaskAttribute(task.Id, _fieldId) })
                .Where(h => h.task.TypeId == _taskTypeId
                         && h.par != null
                         && _dc.TaskTypeComboBoxes.Any(c => (float)c.Id == h.par)
                         && _dc
                            .TaskTypeComboBoxes
                            .Where(c => (float)c.Id == h.par)
                            .First()
                            .Path.StartsWith(ids[0]))
                .Select(h => h.task);
        }

        if (ids.Length > 0)
        {
            // In: the path of the entry whose id is stored in the attribute must be one of the
            // selected paths.
            if (_type == 3)
            {
                return list
                    .Select(task => new { task, par = _dc.uf_GetNumericTaskAttribute(task.Id, _fieldId) })
                    .Where(h => h.task.TypeId == _taskTypeId
                             && h.par != null
                             && _dc.TaskTypeComboBoxes.Any(c => (float)c.Id == h.par)
                             && ids.Contains(_dc
                                    .TaskTypeComboBoxes
                                    .Where(c => (float)c.Id == h.par)
                                    .First()
                                    .Path))
                    .Select(h => h.task);
            }
            // Not in: still requires a non-null attribute that matches an entry, so tasks without
            // a value are dropped, not kept.
            if (_type == 4)
            {
                return list
                    .Select(task => new { task, par = _dc.uf_GetNumericTaskAttribute(task.Id, _fieldId) })
                    .Where(h => h.task.TypeId == _taskTypeId
                             && h.par != null
                             && _dc.TaskTypeComboBoxes.Any(c => (float)c.Id == h.par)
                             && !ids.Contains(_dc
                                .TaskTypeComboBoxes
                                .Where(c => (float)c.Id == h.par)
                                .First()
                                .Path))
                    .Select(h => h.task);
            }
        }

        // Operator codes above 6 fall through unfiltered.
        return list;
    }

    #region Рендеринг

    /// <summary>
    /// Получить html код
    /// </summary>
    /// <returns>Код фильтра</returns>
    public string Render()
    {
#pragma warning disable S1643 // Strings should not be concatenated using '+' in a loop
        StringBuilder builder = new();
        builder.AppendFormat("<div class=\"filterfield {0}\">", _classes);
        builder.Append("<table>")
               .Append("<tr>")
               .Append("<td class=\"tdlabel\"><label>")
               .Append(_caption)
               .Append("</label></td>");
        // The empty first option has value 0, which Init parses into operator 0, leaving the
        // filter inactive.
        builder.Append(string.Format(
            CultureInfo.InvariantCulture,
            "<td class=\"tdcondition\"><select class=\"form-control flttype ftttree\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />",
            _column,
            _taskTypeId,
            _fieldId));
        for (int i = 0; i < _types.Length; i++)
        {
            // Option values are index + 1 so they line up with the operator codes 1–6 checked by
            // Filter and Active.
            builder.Append(string.Format(
                CultureInfo.InvariantCulture,
                "<option value=\"{0}\" {2}>{1}</option>",
                i + 1,
                _types[i],
                _type == i + 1 ? " selected" : ""));
        }
        builder.Append("</select>")
               .Append("</td>");
        // Split once so each path option below can be marked selected if it was part of the
        // submitted value.
        string[]? strings = !string.IsNullOrEmpty(_value) ? _value.Split(',') : null;

        DataTable dictionary = GenerateDictionary();

        // The caption goes into the label as is, but only with tags removed into the title
        // attribute.
        builder.AppendFormat(CultureInfo.InvariantCulture, "<td class=\"tdvalue\"><div><select id=\"flt{0}_{2}_{3}\" name=\"flt{0}_{2}_{3}\" multiple=\"multiple\" title=\"{1}\" class=\"flttree multipleselect multitree\">",
            _column,
            _caption.RemoveTags(),
            _taskTypeId,
            _fieldId);
        foreach (DataRow row in dictionary.Rows)
        {
            // Path becomes the submitted option value and BreadCrumbs the visible text, both
            // HTML-encoded.
            builder.Append(string.Format(
                CultureInfo.InvariantCulture,
                "<option value=\"{0}\" {2}>{1}</option>",
                System.Web.HttpUtility.HtmlEncode(Convert.ToString(row["Path"], CultureInfo.InvariantCulture)),
                System.Web.HttpUtility.HtmlEncode(Convert.ToString(row["FullName"], CultureInfo.InvariantCulture)),
                strings != null && strings.Contains(Convert.ToString(row["Path"], CultureInfo.InvariantCulture)) ? "selected=\"true\"" : ""));
        }
        builder.Append("</select></div></td>")
               .Append("</tr>")
               .Append("</table>")
               .Append("</div>");
        return builder.ToString();
#pragma warning restore S1643 // Strings should not be concatenated using '+' in a loop
    }

    /// <summary>
    /// Генерирует списки в выбранном формате
    /// </summary>
    private DataTable GenerateDictionary()
    {
        DataTable dt = new();

        dt.Columns.Add("Path");
        dt.Columns.Add("FullName");

        // Sorting here fixes the order of the root entries, or of a flat list.
        AddColumnsToDictionary(dt, _dictionary.OrderBy(x => x.SortOrder));

        return dt;
    }

    /// <summary>
    /// Заполняет кодировку
    /// </summary>
    private void AddColumnsToDictionary(DataTable dt, IEnumerable<Models.TaskTypeComboBox> list, bool isRecursion = false)
    {
        // Materialised once so the checks and loops below do not enumerate the source again.
        var items = list as IList<Models.TaskTypeComboBox> ?? list.ToList();

        if (list == null || !items.Any())
        {
            return;
        }

        // If any entry has a parent, the list is treated as a tree; otherwise it is written flat.
        if (items.Any(x => x.ParentId.HasValue))
        {
            // At the top level only roots are kept, since children are reached through their
            // parents below.
            if (!isRecursion)
                items = items.Where(x => !x.ParentId.HasValue).ToList();

            foreach (var item in items)
            {
                dt.Rows.Add(ConvertToDataRow(dt, item));
                // Depth-first: each entry is directly followed by its descendants, e.g. root A,
                // child A1, A1's children, then root B.
                AddColumnsToDictionary(dt, item.TaskTypeComboBoxes.OrderBy(s => s.SortOrder), isRecursion: true);
            }
        }
        else
        {
            // Flat list: entries are added in SortOrder with no nesting.
            items
                .OrderBy(x => x.SortOrder)
                .ToList()
                .ForEach(it => dt.Rows.Add(ConvertToDataRow(dt, it)));
        }
    }

    /// <summary>
    /// Заполняет строку
    /// </summary>
    private DataRow ConvertToDataRow(DataTable dt, Models.TaskTypeComboBox item)
    {
        DataRow row = dt.NewRow();
        row["Path"] = item.Path;
        row["FullName"] = item.BreadCrumbs;
        return row;
    }
    #endregion

    #region Инициализация и сериализация/десериализация
    /// <summary>
    /// Инициализация фильтра из запроса браузера
    /// </summary>
    /// <param name="req">Данные пользователя</param>
    public void Init(NameValueCollection req)
    {
        _value = req["flt" + _column + "_" + _taskTypeId + "_" + _fieldId];
        // The value is HTML-encoded before it is stored; Filter and Render compare this encoded
        // text with the paths.
        _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;
        // The operator is overwritten only when present; a non-numeric value makes TryParse set
        // _type to 0.
        if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId]))
        {
            int.TryParse(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId], out _type);
        }
    }

    /// <summary>
    /// Имя группы фильтра в одном окне
    /// </summary>
    public string? GroupName
    {
        get;
        set;
    }

    /// <summary>
    /// Парсит строку вида Id_TaskTypeId_FieldId
    /// </summary>
    /// <param name="str">Входная строка</param>
    private void ParseInitialData(string str)
    {
        // Expects the form column_taskTypeId_fieldId; parts beyond the third are ignored.
        string[] strings = str.Split('_');
        _column = strings[0];
        // The TryParse result is discarded; a failed parse leaves the id at 0.
        _ = int.TryParse(strings[1], out _taskTypeId);
        _ = int.TryParse(strings[2], out _fieldId);
    }

    /// <summary>
    /// Сериализоать фильтр в строку
    /// </summary>
    /// <returns>Строка сериализации</returns>
    public override string ToString()
    {
        // Produces query-string pairs matching Init's field names, e.g. operator 3 with value
        // "a,b" gives "fttAttr_12_34=3&fltAttr_12_34=a,b"; with no operator chosen it gives an
        // empty string.
        return _type <= 0 ? string.Empty : string.Format("ftt{0}_{3}_{4}={1}&flt{0}_{3}_{4}={2}",
            _column,
            _type,
            _value,
            _taskTypeId,
            _fieldId);
    }

    /// <summary>
    /// Contributes no SQL text for this condition.
    /// </summary>
    public string ToSQLString()
    {
        return string.Empty;
    }
    #endregion
}
