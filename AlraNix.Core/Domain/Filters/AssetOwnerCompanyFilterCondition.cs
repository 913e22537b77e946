/*
 * Filters assets by the company of their owner, with the selection held as a comma-separated list
 * of company Path values. Init reads the comparison code and that list from posted keys named
 * after the column with dots turned into underscores. Filter applies them to an asset query,
 * Render looks the selected companies up to show their names in an autocomplete control, and
 * ToString writes the same keys back. Assets without an owner drop out under codes 1 to 3.
 */
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Toolkit;

namespace AlraNix.Domain.Filters
{
    public class AssetOwnerCompanyFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        private string _column;
        private readonly string _caption;
        private string _value;
        private readonly string _valueField;
        private readonly string _displayField;
        private readonly bool _disabled;
        /// <summary>
        /// Companies queried by Render to turn the selected paths into display names.
        /// </summary>
        private readonly IQueryable<Company> _dictionary;

        private const string AutoCompleteUrl = "company.ivp/Search";
        private const string SelectUrl = "company.ivp/SelectList";

        private int _type;

        /// <summary>
        /// The column in a form-safe shape, kept in step by the Column setter.
        /// </summary>
        private string _columnId;

        public string Column {
            get { return _column; }
            set
            {
                _column = value;
                // For example, "Owner.Company" becomes "Owner_Company" for the keys and element
                // ids.
                _columnId = value.Replace('.', '_');
            }
        }
        public bool Active => _type > 0 && !string.IsNullOrEmpty(_value);

        /// <summary>
        /// By default, company Path is the value field and FullName is the display field.
        /// </summary>
        public AssetOwnerCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary)
            : this(column, caption, dictionary, "Path", "FullName")
        {
        }
        public AssetOwnerCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary,string classes)
            : this(column, caption, dictionary,"Path","FullName",classes)
        {
        }
        public AssetOwnerCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield) : this(column, caption, dictionary, valuefield, displayfield, "")
        {        
        }
        public AssetOwnerCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield,string classes):this(column, caption, dictionary, valuefield, displayfield, classes,false)
        {
           
        }

        /// <summary>
        /// These labels are passed to the autocomplete renderer as the comparison choices.
        /// </summary>
        private readonly string[] _types = { 
              ResourceHelper.GeneralResource("Filter","Equal","равно"),ResourceHelper.GeneralResource("Filter","EqualOrChild","равно или дочернее"),
        ResourceHelper.GeneralResource("Filter","IsIn","входит в") };

        public AssetOwnerCompanyFilterCondition(string column, string caption, IQueryable<Company> dictionary, string valuefield, string displayfield, string classes,bool disabled)
          : base(classes)
        {
            Column = column;
            _caption = caption;
            _dictionary = dictionary;
            _valueField = valuefield;
            _displayField = displayfield;
            _disabled = disabled;
        }

        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            // Nothing is applied unless both a code and a value are present.
            if (_type < 1 || string.IsNullOrEmpty(_value)) return list;

            // For example, "A,B" gives the two paths A and B.
            var ids = _value.Split(',');
            if (ids.Length == 0)
                return list;

            // Codes 1 and 3 keep assets whose owner's company path is in the list. Code 2 keeps
            // those whose path starts with any listed path, so A also matches A1. Code 4 keeps
            // assets with no owner or with a path outside the list.
            switch (_type)
            {
                case 1:
                    return list.Where(a => a.Owner != null && ids.Contains(a.Owner.Company.Path));
                case 2:
                    return list.Where(a => a.Owner != null && ids.Any(i => a.Owner.Company.Path.StartsWith(i)));
                case 3:
                    return list.Where(a => a.Owner != null && ids.Contains(a.Owner.Company.Path));
                case 4:
                    return list.Where(a => a.Owner == null || !ids.Contains(a.Owner.Company.Path));
                default:
                    return list;
            }
        }

        public string Render()
        {
            var selected = !string.IsNullOrEmpty(_value)
                ? _value.Split(',')
                : new string[0];

            // An empty selection skips the query and passes an empty DataTable.
            var dict = selected.Length == 0
               ? new DataTable()
               : _dictionary.Where(x => selected.Contains(x.Path)).Select(s => new { s.Path, s.FullName }).EvalDataSource(_displayField, _valueField);

            return FilterHelper.RenderAutocomplete(_caption, _columnId, _type, dict, _types, _displayField,
                _valueField, false, "fttsmalltree", AutoCompleteUrl, SelectUrl);
        }

        public void Init(NameValueCollection req)
        {
            // The keys are flt and ftt followed by the underscore form, and the code changes only
            // when its key is posted.
            _value = req["flt" + _columnId];
            if (!string.IsNullOrEmpty(req["ftt" + _columnId]))
            {
                int.TryParse(req["ftt" + _columnId], out _type);
            }
        }

        public string GroupName { get; set; }
        
        public override string ToString()
        {
            return _type <= 0 ? string.Empty : $"ftt{_columnId}={_type}&flt{_columnId}={_value}";
        }

        /// <summary>
        /// Adds no SQL clause; this condition filters only through Filter.
        /// </summary>
        public string ToSQLString()
        {
            return string.Empty;
        }
    }
}
