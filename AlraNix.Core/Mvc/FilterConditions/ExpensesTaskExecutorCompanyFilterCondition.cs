using System.Collections.Specialized;
using System.Data;
using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc.ViewModels;
using AlraNix.Web.Toolkit;

namespace AlraNix.Mvc.FilterConditions
{
    /// <summary>
    /// Expenses by the company (Path) of the user who spent them; modes as TaskExecutorCompanyFilterCondition.
    /// </summary>
    public class ExpensesTaskExecutorCompanyFilterCondition : BaseFilterCondition, IExpensesFilterCondition
    {
        private readonly string _caption, _valueField, _displayField, _columnId;
        private readonly IQueryable<Company> _dictionary;
        private readonly bool _disabled;
        private string _value;
        private int _type;
        private readonly string[] _types =
        {
            ResourceHelper.GeneralResource("Filter", "Equal", "равно"),
            ResourceHelper.GeneralResource("Filter", "EqualOrChild", "равно или дочернее"),
            ResourceHelper.GeneralResource("Filter", "IsIn", "входит в"),
        };

        public ExpensesTaskExecutorCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield, string classes, bool disabled = false) : base(classes)
        {
            Column = column;
            _columnId = column.Replace('.', '_');
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
            _disabled = disabled;
        }

        public string Column { get; }

        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

        public string GroupName { get; set; }

        public IQueryable<TaskExpensePair> Filter(IQueryable<TaskExpensePair> list)
        {
            if (!Active)
                return list;
            var ids = _value.Split(',');
            return _type switch
            {
                1 => list.Where(p => p.TaskExpense.User.Company.Path == ids[0]),
                2 => list.Where(p => p.TaskExpense.User.Company.Path.StartsWith(ids[0])),
                3 => list.Where(p => ids.Contains(p.TaskExpense.User.Company.Path)),
                4 => list.Where(p => !ids.Contains(p.TaskExpense.User.Company.Path)),
                _ => list
            };
        }

        public string Render()
        {
            var ids = !string.IsNullOrEmpty(_value) ? _value.Split(',') : new string[0];
            var data = ids.Length == 0 ? new DataTable()
                : _dictionary.Where(x => ids.Contains(x.Path)).Select(x => new { x.Path, x.FullName }).Distinct().EvalDataSource(_displayField, _valueField);
            return FilterHelper.RenderAutocomplete(_caption, _columnId, _type, data, _types, _displayField, _valueField, _disabled, "", "company.ivp/Search", "company.ivp/SelectList", false, _classes);
        }

        public void Init(NameValueCollection req)
        {
            _value = req["flt" + _columnId];
            _type = 0;
            if (string.IsNullOrEmpty(req["ftt" + _columnId]))
                _value = null;
            else
                int.TryParse(req["ftt" + _columnId], out _type);
        }

        public override string ToString() => _type <= 0 ? string.Empty : $"ftt{_columnId}={_type}&flt{_columnId}={_value}";

        public string ToSQLString() => string.Empty;
    }
}
