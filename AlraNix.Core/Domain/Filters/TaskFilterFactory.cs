/*
 * Builds filter conditions that read a submitted form's name/value pairs, narrow a queryable of
 * tasks or users, draw their own HTML controls and write their state back as query-string pairs.
 * Each condition follows one cycle: Init reads the chosen operator from the "ftt" key and the
 * value from the "flt" key, Filter or OrFilter turns them into a LINQ predicate, Render emits an
 * operator select and a value control whose names match those keys, and ToString writes the same
 * keys back so the state survives a round trip. Operator codes are one-based positions in each
 * class's _types array, and 0 means no condition. The task condition can also produce a SQL
 * predicate over an XML Data column, while the user conditions return an empty string there.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Collections.Specialized;
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// Filters tasks on the value of one custom field, identified by a task type id and a field id
    /// that both travel inside the column name.
    /// </summary>
    public class TaskFieldStringFilterCondition : BaseFilterCondition, IFilterCondition<Task>, IOrFilterCondition<Task>
    {
        private string _column;
        private readonly string _caption;
        private string _value;
        private int _type;
        /// <summary>
        /// Captions for operator codes 1 through 8, in order. Filter, OrFilter, ToSQLString and
        /// Render all branch on these same positions, so reordering the array changes what each
        /// code does; codes 7 and 8 take no value.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Contains", "содержит"), ResourceHelper.GeneralResource("Filter", "NotContains", "не содержит"), ResourceHelper.GeneralResource("Filter", "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "NotEqual", "не равно"), ResourceHelper.GeneralResource("Filter", "StartsWith", "начинается с"), ResourceHelper.GeneralResource("Filter", "EndsWith", "заканчивается на"), ResourceHelper.GeneralResource("Filter", "Defined", "задано"), ResourceHelper.GeneralResource("Filter", "Undefined", "не задано") };

        private int _fieldId;
        private int _taskTypeId;
        private readonly AlraNixDataContext _dc;
        /// <summary>
        /// Only the five-argument constructor sets this, and that constructor skips
        /// ParseInitialData, so _taskTypeId and _fieldId stay 0 and every form key ends in "_0_0".
        /// </summary>
        public string DataColumn { get; set; }
        
        public string Column
        {
            get => _column;
            set => _column = value;
        }

        /// <summary>
        /// Needs both an operator and a value, so codes 7 and 8 with an empty value report inactive
        /// even though Filter still applies them.
        /// </summary>
        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

        public TaskFieldStringFilterCondition(AlraNixDataContext dc, string column, string caption) : this(dc, column, caption, "")
        {
        }

        public TaskFieldStringFilterCondition(AlraNixDataContext dc, string column, string caption, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            _dc = dc;

            // The column must have the form "name_typeId_fieldId". For example, "Field_3_12" gives
            // _column "Field", _taskTypeId 3 and _fieldId 12. With fewer than three parts, arr[1]
            // or arr[2] throws IndexOutOfRangeException, and non-numeric parts leave the id at 0.
            ParseInitialData(column);
        }

        public TaskFieldStringFilterCondition(AlraNixDataContext dc, string data, string column, string caption, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            DataColumn = data;
            _dc = dc;
        }

        public void Init(NameValueCollection req)
        {
            // With _column "Field", type 3 and field 12, this reads "fltField_3_12", and the
            // operator is read from "fttField_3_12".
            _value = req["flt" + _column + "_" + _taskTypeId + "_" + _fieldId];
            // The value is HTML-encoded before it is stored, so Filter compares against the
            // encoded text and Render writes it back as is; "a<b" becomes "a&lt;b".
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value; 
            // Without an operator the value is dropped, so the condition does nothing. A
            // non-numeric operator sets _type to 0, because TryParse writes 0 on failure.
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId]))
            {
                int.TryParse(req["ftt" + _column + "_" + _taskTypeId + "_" + _fieldId], out _type);
            }
            else _value = null;
        }

        public string GroupName { get; set; }

        private void ParseInitialData(string str)
        {
            var arr = str.Split(new char[] { '_' });
            _column = arr[0];
            int.TryParse(arr[1], out _taskTypeId);
            int.TryParse(arr[2], out _fieldId);
        }

        /// <summary>
        /// Codes 7 and 8 are checked before the empty-value guard because they test only whether
        /// the field is present. Every other code needs a value.
        /// </summary>
        public IQueryable<Task> Filter(IQueryable<Task> list)
        {
            switch (_type)
            {
                case 7:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value != null && pp.Value != ""));
                case 8:
                    // "Undefined" matches tasks of this type that have no row for the field. It
                    // also matches any task, of any type, whose row for the field is null or
                    // empty, because the second branch has no TypeId test.
                    return list.Where(p => (p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId)) || (p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && (pp.Value == null || pp.Value == ""))));
            }
            if (string.IsNullOrEmpty(_value)) return list;
            switch (_type)
            {
                case 1:
                    // Codes 1 to 4 lower-case both sides before comparing. Codes 5 and 6 below
                    // pass the raw value to StartsWith and EndsWith.
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower().Contains(_value.ToLower())));
                case 2:
                    // Code 2 keeps tasks that have at least one row for the field not containing
                    // the text. Tasks with no row for the field drop out; the same holds for code
                    // 4.
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.Value.ToLower().Contains(_value.ToLower())));
                case 3:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower() == _value.ToLower()));
                case 4:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower() != _value.ToLower()));
                case 5:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.StartsWith(_value)));
                case 6:
                    return list.Where(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.EndsWith(_value)));
            }
            // Any code outside 1 to 8 returns the list unchanged.
            return list;
        }

        public string Render()
        {
            var sb = new System.Text.StringBuilder();
            // The label, select and input use the same "ftt"/"flt" key scheme as Init, so a posted
            // form feeds straight back into Init. The empty option 0 stands for no condition.
            sb.Append($"<div class=\"filterfield {_classes}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{_column}_{_taskTypeId}_{_fieldId}\">{_caption}</label></td>");
            sb.Append($"<td class=\"tdcondition\"><select class=\"form-control flttype ftttext\" id=\"ftt{_column}_{_taskTypeId}_{_fieldId}\" name=\"ftt{_column}_{_taskTypeId}_{_fieldId}\"><option value=\"0\" />");
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append($"<option value=\"{i + 1}\" {((_type == (i + 1)) ? " selected" : "")}>{_types[i]}</option>");
            }
            sb.Append("</select></td>");

            // The text input gets the "hidden" class for codes 7 and 8, since those ignore the
            // value.
            sb.Append($"<td class=\"tdvalue\"><input type=\"text\" class=\"form-control flttext {((_type == 7 || _type == 8) ? "hidden" : "")}\" id=\"flt{_column}_{_taskTypeId}_{_fieldId}\" name=\"flt{_column}_{_taskTypeId}_{_fieldId}\" value=\"{_value}\"/></td></tr></table></div>");
            
            return sb.ToString();
        }

        public override string ToString()
        {
            // For example, column "Field", type 1, value "abc", type id 3 and field 12 give
            // "fttField_3_12=1&fltField_3_12=abc". The value is written as stored.
            return _type > 0 ? string.Format("ftt{0}_{3}_{4}={1}&flt{0}_{3}_{4}={2}", _column, _type, _value, _taskTypeId, _fieldId) : string.Empty;
        }

        /// <summary>
        /// Extracts the text of the /data/field element whose id attribute equals _fieldId from the
        /// XML column Data, casts it to nvarchar(max) and compares it. Every branch also restricts
        /// the result to TypeId. Returns an empty string wherever Filter would leave the list
        /// unchanged.
        /// </summary>
        public string ToSQLString()
        {
            if (_type == 7)
            {
                return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) != '' AND LEN(CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max))) > 0";
            }
            else
            if (_type == 8)
            {
                return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) = ''";
            }

            if (string.IsNullOrEmpty(_value)) return string.Empty;
            switch (_type)
            {
                case 1:
                    // Codes 1, 5 and 6 become LIKE patterns with % on both sides, at the end, or
                    // at the start; the value is placed inside the quoted literal as stored.
                    return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) LIKE '%{_value}%'";
                case 2:
                    return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) NOT LIKE '%{_value}%'";
                case 3:
                    return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) = '{_value}'";
                case 4:
                    return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) <> '{_value}'";
                case 5:
                    return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) LIKE '{_value}%'";
                case 6:
                    return $"TypeId={_taskTypeId} AND CAST(Data.query('data(/data/field[@id=\"{_fieldId}\"])')AS nvarchar(max)) LIKE '%{_value}'";
            }
            return string.Empty;
        }

        /// <summary>
        /// Mirrors Filter code by code but wraps each predicate in a Specification so it can be
        /// combined with others. It returns null where Filter returns the list unchanged, so
        /// callers must skip null results.
        /// </summary>
        public AlraNix.Specifications.ISpecification<Task> OrFilter()
        {
            switch (_type)
            {
                case 7:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value != null && pp.Value != ""));
                case 8:
                    return new AlraNix.Specifications.Specification<Task>(p => (p.TypeId == _taskTypeId && !p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId)) || (p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && (pp.Value == null || pp.Value == ""))));
            }
            if (string.IsNullOrEmpty(_value)) return null;
            switch (_type)
            {
                case 1:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower().Contains(_value.ToLower())));
                case 2:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && !pp.Value.ToLower().Contains(_value.ToLower())));
                case 3:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower() == _value.ToLower()));
                case 4:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.ToLower() != _value.ToLower()));
                case 5:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.StartsWith(_value)));
                case 6:
                    return new AlraNix.Specifications.Specification<Task>(p => p.TaskFieldValues.Any(pp => pp.FieldId == _fieldId && pp.Value.EndsWith(_value)));
            }
            return null;
        }
    }

    /// <summary>
    /// Yes/No filter on whether a user is blocked right now: code 1 means blocked and code 2 means
    /// not blocked.
    /// </summary>
    public class UserBlockedBoolFilterCondition : BaseFilterCondition, IFilterCondition<User>
    {
        private string _column;
        private readonly string _caption;
        private int _type;

        public string Column
        {
            get => _column;
            set => _column = value;
        }

        public bool Active
        {
            get { return _type > 0; }
        }

        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };

        public UserBlockedBoolFilterCondition(string caption, string classes) : base(classes)
        {
            // The column is fixed, so the form key is always "fttBlockedTill".
            _column = "BlockedTill";
            _caption = caption;
        }

        public void Init(NameValueCollection req)
        {
            // A missing operator leaves _type as it was rather than resetting it to 0.
            if (!string.IsNullOrEmpty(req["ftt" + _column]))
            {
                int.TryParse(req["ftt" + _column], out _type);
            }
        }

        public string GroupName { get; set; }

        public IQueryable<User> Filter(IQueryable<User> list)
        {
            switch (_type)
            {
                case 1:
                    // A user counts as blocked only while BlockedTill lies after DateTime.Now. A
                    // null or past date counts as not blocked.
                    return list.Where(x => x.BlockedTill.HasValue && x.BlockedTill.Value > DateTime.Now);
                case 2:
                    // Exact complement of code 1, so every user falls into exactly one of the two
                    // cases.
                    return list.Where(x => !(x.BlockedTill.HasValue && x.BlockedTill.Value > DateTime.Now));
            }

            return list;
        }

        public string Render()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"<div class=\"filterfield {_classes}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt{_column}\">{_caption}</label>");
            sb.Append("</td>");
            sb.Append($"<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{_column}\" name=\"ftt{_column}\"><option value=\"0\" />");
            for (int i = 0; i < _types.Length; i++)
            {
                sb.Append($"<option value=\"{i + 1}\" {((_type == (i + 1)) ? " selected" : "")}>{_types[i]}</option>");
            }
            // There is no value input; the operator alone carries the condition, which is why
            // Active checks only _type.
            sb.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
            return sb.ToString();
        }

        public override string ToString()
        {
            return _type > 0 ? string.Format("ftt{0}={1}", _column, _type) : string.Empty;
        }

        public string ToSQLString()
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Filters users by manager, and where the manager comes from depends on DetectManagerRule. For
    /// SynchronizeWithAD and ManuallySet it is ManagerId; for InheritFromDepartment it is the
    /// non-substitute CompanyManagers of the user's Company; NotSet means no manager.
    /// </summary>
    public class UserManagerFilterCondition : BaseFilterCondition, IFilterCondition<User>
    {
        private readonly string _caption;
        private string _value;
        private string _childProperty;
        private readonly string _autoCompleteUrl;
        private readonly string _selectUrl;
        private readonly int _userId;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly IQueryable _dictionary;
        private int _type;

        public string Column
        {
            get => _childProperty;
            set => _childProperty = value;
        }

        public bool Active
        {
            get { return _type > 0 && !string.IsNullOrEmpty(_value); }
        }

        /// <summary>
        /// Shown at form positions 1 to 3 but stored internally as codes 1, 7 and 8. Init maps 2 to
        /// 7 and 3 to 8, and ToString maps them back, so the form always carries 1 to 3.
        /// </summary>
        private readonly string[] _types = { Web.Toolkit.HtmlHelper.Resource("Filter", "Equal", "равно"), Web.Toolkit.HtmlHelper.Resource("Filter", "Defined", "задано"), Web.Toolkit.HtmlHelper.Resource("Filter", "Undefined", "не задано") };

        public UserManagerFilterCondition(string column, string caption, IQueryable dictionary, int userid, string acurl, string selurl, string valuefield, string displayfield, string classes) : base(classes)
        {
            _caption = caption;
            _childProperty = column;
            _dictionary = dictionary;
            _userId = userid;
            _autoCompleteUrl = acurl;
            _selectUrl = selurl;
            _valueField = valuefield;
            _displayField = displayfield;
        }

        public IQueryable<User> Filter(IQueryable<User> list)
        {
            if (_type < 1) return list;

            switch (_type)
            {
                // "Defined" means the rule yields at least one manager: a ManagerId for the direct
                // rules, or at least one non-substitute company manager for the inherited rule.
                case 7:
                    return list.Where(x =>
                        x.DetectManagerRule != (int)DetectUserManagerRule.NotSet &&
                        ((x.DetectManagerRule == (int)DetectUserManagerRule.SynchronizeWithAD ||
                          x.DetectManagerRule == (int)DetectUserManagerRule.ManuallySet) && x.ManagerId.HasValue ||
                          x.DetectManagerRule == (int)DetectUserManagerRule.InheritFromDepartment && x.Company.CompanyManagers.Any(m => !m.IsSubstitute))
                        );
                // The complement of code 7. Because All is true on an empty set, an inherited rule
                // whose company has no managers at all counts as undefined.
                case 8:
                    return list.Where(x =>
                        x.DetectManagerRule == (int)DetectUserManagerRule.NotSet ||
                        ((x.DetectManagerRule == (int)DetectUserManagerRule.SynchronizeWithAD ||
                          x.DetectManagerRule == (int)DetectUserManagerRule.ManuallySet) && !x.ManagerId.HasValue || 
                          x.DetectManagerRule == (int)DetectUserManagerRule.InheritFromDepartment && x.Company.CompanyManagers.All(m => m.IsSubstitute))
                    );
            }

            // From here on, users with rule NotSet are always excluded. An equality condition
            // whose value yields no ids therefore still drops them.
            list = list.Where(x => x.DetectManagerRule != (int)DetectUserManagerRule.NotSet);
            
            var managerIds = RequestHelper.GetIdsFromString(_value);
            if (managerIds != null && managerIds.Length > 0)
            {
                var userIds = managerIds.ToList();
                // Id 0 is the "current user" option from Render and is replaced by _userId. For
                // example, ids [0, 15] with _userId 4 become [15, 4].
                if (managerIds.Contains(0))
                {
                    userIds = managerIds.Where(x => x != 0).ToList();
                    userIds.Add(_userId);
                }
                // Only code 1 (equal) adds a manager test; any other code returns the list
                // filtered by rule alone.
                switch (_type)
                {
                    case 1:
                        return list.Where(x =>
                            x.DetectManagerRule != (int)DetectUserManagerRule.NotSet &&
                            ((x.DetectManagerRule == (int)DetectUserManagerRule.SynchronizeWithAD ||
                              x.DetectManagerRule == (int)DetectUserManagerRule.ManuallySet) && x.ManagerId.HasValue && userIds.Contains(x.ManagerId.Value) ||
                              x.DetectManagerRule == (int)DetectUserManagerRule.InheritFromDepartment && x.Company.CompanyManagers.Any(m=>!m.IsSubstitute && userIds.Contains(m.UserId)))
                        );
                }
            }

            return list;
        }

        public string Render()
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendFormat("<div class=\"filterfield {0}\">", _classes)
                .Append("<table width=\"100%\"><tr><td class=\"tdlabel\"><label>")
                .Append(_caption)
                .Append("</label></td>");

            sb.Append($"<td class=\"tdcondition\"><select class=\"form-control flttype fttrelation\" id=\"ftt{_childProperty}\" name=\"ftt{_childProperty}\"><option value=\"0\" />");
            for (int i = 0; i < _types.Length; i++)
            {
                // The option values come out as 1, 7 and 8 for positions 1 to 3, matching the
                // codes Init stores.
                sb.Append(
                    $"<option value=\"{(i + 1 == 2 ? 7 : i + 1 == 3 ? 8 : i + 1)}\" {((_type == (i + 1)) ? " selected" : "")}>{_types[i]}</option>"
                );
            }
            sb.Append("</select></td>");

            var managerIds = RequestHelper.GetIdsFromString(_value);

            var values = Web.Toolkit.DataBinder.EvalDataSource(_dictionary, _displayField, _valueField);
            // With at most ten dictionary rows, every row is listed as an option. With more, only
            // the selected rows are written, and the select carries the autocomplete and select
            // URLs as acurl and selurl attributes.
            var fewObjects = _dictionary.Count() <= 10;

            var hidden = _type == 2 || _type == 3 ? "class=\"hidden\"" : "";
            if (!fewObjects)
            {
                sb.AppendFormat(
                    "<td class=\"tdvalue\"><div {4}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\" acurl=\"{2}\" selurl=\"{3}\">",
                    _childProperty,
                    _caption,
                    _autoCompleteUrl,
                    _selectUrl, hidden
                );
            }
            else
            {
                sb.AppendFormat(
                    "<td class=\"tdvalue\"><div {2}><select id=\"flt{0}\" name=\"flt{0}\" multiple=\"multiple\" title=\"{1}\" class=\"fltselect multipleselect\">",
                    _childProperty,
                    _caption, hidden
                );
            }

            // The "current user" option always comes first with value 0, which Filter replaces
            // with _userId.
            sb.AppendFormat("<option value=\"0\" {0}>{1}</option>", managerIds.Contains(0) ? " selected=\"selected\"" : "", ResourceHelper.GeneralResource("Filter", "CurrentUser", "Текущий пользователь"));

            foreach (DataRow dr in values.Rows)
            {
                // Convert.ToInt32 requires the value field to hold something convertible to an
                // integer, or Render throws.
                var itemValue = Convert.ToInt32(dr[_valueField]);
                var selected = managerIds.Contains(itemValue);
                if (fewObjects || selected)
                    sb.Append($"<option value=\"{Convert.ToString(dr[_valueField])}\" {(selected ? "selected=\"true\"" : "")}>{Convert.ToString(dr[_displayField])}</option>");
            }

            sb.Append("</select></div></td></tr></table></div>");

            return sb.ToString();
        }

        public void Init(NameValueCollection req)
        {
            _value = req["flt" + _childProperty];
            _value = _value != null ? System.Web.HttpUtility.HtmlEncode(_value) : _value;
            if (!string.IsNullOrEmpty(req["ftt" + _childProperty]))
            {
                int.TryParse(req["ftt" + _childProperty], out _type);
                // Maps form positions 2 and 3 to the internal codes 7 and 8 that Filter checks.
                if (_type == 2) _type = 7;
                else if (_type == 3) _type = 8;
            }
        }

        public string GroupName { get; set; }

        public override string ToString()
        {
            if (_type <= 0) return string.Empty;

            // Reverses the Init mapping; for example, internal 7 is written as "ftt...=2" so Init
            // can read it back.
            return string.Format("ftt{0}={1}&flt{0}={2}", _childProperty, (_type == 7) ? 2 : (_type == 8) ? 3 : _type, _value);
        }

        public string ToSQLString()
        {
            // Users have no SQL form of this condition, so the result is always empty.
            return string.Empty;
        }
    }
}
