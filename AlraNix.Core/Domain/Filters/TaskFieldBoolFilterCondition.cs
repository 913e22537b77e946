/*
 * Filters tasks by a yes/no custom field, named by a task type id and a field id that are packed
 * into the column name. The constructor parses that name and Init reads the posted code. Filter,
 * OrFilter and ToSQLString each turn the code into a predicate: code 1 asks for a true value, code
 * 2 for a missing or non-true one. Render and ToString emit the request keys that Init reads back.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;


namespace AlraNix.Domain.Filters;
public class TaskFieldBoolFilterCondition : BaseFilterCondition,IFilterCondition<Models.Task>,IFilterCondition, IOrFilterCondition<Models.Task>
{
    private string _column;
    private readonly string _caption;
    // что означает значение _value:
    // 0 - значение не выбрано или не интересует
    // 1 - да
    // 2 - нет
    private int _type;

    private int _fieldId;
    private int _taskTypeId;

    private readonly AlraNixDataContext _dc;

    public string Column
    {
        get
        {
            return _column;
        }
        set
        {
            _column = value;
        }
    }

    public bool Active => _type > 0;

    public string SafeColumn => _column.Replace('.', '_');

    private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };


    public TaskFieldBoolFilterCondition(AlraNixDataContext dc, string column, string caption,string classes)
        :base(classes)
    {
        _column = column;
        _caption = caption;
        // ParseInitialData overwrites _column with the name's first segment, so SafeColumn and
        // every request key use the short name.
        ParseInitialData(column);
        _dc = dc;
    }

    public TaskFieldBoolFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "") { }
        

    public void Init(NameValueCollection req)
    {
        // The request key is built from the parsed name plus both ids; the key Render emits is
        // tried first, then the key ToString writes.
        var value = req["ftt" + SafeColumn + "_" + _taskTypeId + "_" + _fieldId];
        if (string.IsNullOrEmpty(value))
            value = req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId];
        if (!string.IsNullOrEmpty(value))
        {
            int.TryParse(value, out _type);
        }
    }

    public string GroupName { get; set; }

    /// <summary>
    /// The name must have at least three underscore-separated parts, or the indexing throws.
    /// "Field_3_17" gives _column "Field", _taskTypeId 3 and _fieldId 17; a part that is not a
    /// number leaves its id at 0.
    /// </summary>
    private void ParseInitialData(string str)
    {
        var ss = str.Split('_');
        _column = ss[0];
        int.TryParse(ss[1], out _taskTypeId);
        int.TryParse(ss[2], out _fieldId);
    }

    public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list)
    {
        switch (_type)
        {
            case 1:
                // Да
                return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue == true));
            // Keeps tasks of this task type that have no value for the field, plus tasks of any
            // type whose value for the field is false or null.
            case 2:
                // не равно
                return list.Where(p => (p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId))
                                    || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue != true));
                
        }

        return list;
    }

    public string Render()
    {
        var sb = new StringBuilder();
        sb.Append(string.Format(CultureInfo.InvariantCulture, "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{0}_{2}_{3}\">{1}</label></td>", SafeColumn, _caption, _taskTypeId, _fieldId, _classes));
        // The condition select is named from the column, the task type and the field id, for
        // example fttField_3_17. Its option values 1 and 2 match the yes/no codes.
        sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\"><option value=\"0\" />", SafeColumn, _taskTypeId, _fieldId));
        for (var i = 0; i < _types.Length; i++)
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));

        sb.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
        return sb.ToString();
    }

    public override string ToString()
    {
        // Writes the key with the raw parsed name, which is the key Init tries second.
        return _type > 0 ? string.Format("ftt{0}_{2}_{3}={1}", _column, _type,_taskTypeId,_fieldId) : string.Empty;
    }

    public string ToSQLString()
    {
        switch (_type)
        {
            case 1:
                // Tests the text of the field with the matching id in the task's XML Data column:
                // non-empty for code 1 and empty for code 2, both limited to this task type.
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _taskTypeId, _fieldId);
            case 2:
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _taskTypeId, _fieldId);
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the same predicates as Filter, wrapped as specifications so a caller can OR them
    /// with other conditions; returns null when no code is set.
    /// </summary>
    public ISpecification<Models.Task> OrFilter()
    {
        switch (_type)
        {
            case 1:
                // Да
                return new Specification<Models.Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue == true));
            case 2:
                // не равно
                return new Specification<Models.Task> (p => (p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId))
                                                   || p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.BitValue != true));

        }
        return null;
    }
}
