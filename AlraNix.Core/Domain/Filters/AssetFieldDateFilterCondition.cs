/*
 * Filters assets by a date-valued custom field, and carries that choice between an HTML form, a
 * query string and a SQL fragment. The constructor splits a composite key into column, asset type
 * id and field id, and every form input is named from those three parts. Init reads the posted
 * values back by the same names, and ToString writes them in that shape, so its output, once
 * parsed into a NameValueCollection, can be passed to Init again. Filter applies the condition to
 * an IQueryable of assets through their field-value rows, while ToSQLString builds a similar test
 * against an XML Data column. Both shift entered dates from the user's time zone to the server's
 * local zone when the two differ, and they work on local copies so the stored values that Render
 * shows stay as entered.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    public class AssetFieldDateFilterCondition : BaseFilterCondition, IFilterCondition<Asset>
    {
        private string _column;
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
        private readonly string _caption;

        /// <summary>
        /// True only when a comparison type is chosen and at least one bound is entered, so a
        /// posted 'defined' or 'undefined' with both date inputs empty reports false.
        /// </summary>
        public bool Active
        {
            get
            {
                return _type > 0 && (_date1 != DateTime.MinValue || _date2 != DateTime.MinValue);
            }
        }

        /// <summary>
        /// DateTime.MinValue is the 'not entered' sentinel for both bounds; every branch below
        /// tests against it instead of using nullable dates.
        /// </summary>
        private DateTime _date1 = DateTime.MinValue;
        private DateTime _date2 = DateTime.MinValue;
        /// <summary>
        /// The selected comparison: 0 means none, and 1 to 5 follow the order of _types (equal,
        /// between inclusive, between exclusive, defined, undefined), because Render posts each
        /// index plus one.
        /// </summary>
        private int _type = 0;
        private int _fieldId = 0;
        private int _assetTypeId = 0;

        /// <summary>
        /// Labels for types 1 to 5 in that order, each looked up by key with a fallback text; the
        /// entry at index i is posted as option value i+1.
        /// </summary>
        private readonly string[] _types = { ResourceHelper.GeneralResource("Filter",
            "Equal", "равно"), ResourceHelper.GeneralResource("Filter", "BetweenInc",
            "между, включительно" ), ResourceHelper.GeneralResource("Filter",
            "BetweenExc", "между, исключительно" ) ,
            ResourceHelper.GeneralResource("Filter",
            "Defined", "задано" ), ResourceHelper.GeneralResource("Filter",
            "Undefined", "не задано" )  };
        /// <summary>
        /// The zone in which the user entered dates; when it is null, no conversion is done
        /// anywhere.
        /// </summary>
        private readonly TimeZoneInfo _userTimeZoneInfo;
        private readonly AlraNixDataContext _dc;

        /// <summary>
        /// The column argument must hold three '_'-separated parts. ParseInitialData replaces
        /// _column with the first part and reads the ids from the other two, so the plain
        /// assignment just above is overwritten.
        /// </summary>
        public AssetFieldDateFilterCondition(AlraNixDataContext dc, string column, string caption, TimeZoneInfo userTimeZoneInfo, string classes) : base(classes)
        {
            _column = column;
            _caption = caption;
            ParseInitialData(column);
            this._userTimeZoneInfo = userTimeZoneInfo;
            this._dc = dc;
        }

        /// <summary>
        /// Takes the time zone before the caption, unlike the main constructor, and passes no extra
        /// CSS classes.
        /// </summary>
        public AssetFieldDateFilterCondition(AlraNixDataContext dc, string column, TimeZoneInfo userTimeZoneInfo, string caption) : this(dc, column,caption, userTimeZoneInfo, "")
        {
            
        }

        /// <summary>
        /// Returns a narrowed query and does not execute it; the comparison chosen depends on the
        /// type, on which bounds are set, and on whether each bound carries a time.
        /// </summary>
        public IQueryable<Asset> Filter(IQueryable<Asset> list)
        {
            // Local copies shadow the fields, so the time-zone shift below changes only what the
            // query captures and not the stored bounds that Render and ToString show.
            var _date1 = this._date1;
            var _date2 = this._date2;
            // Types 4 and 5 are checked before the sentinel test, so they work with no dates
            // entered.
            if (_type == 4)
            {
                return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId ==_fieldId && pp.DateValue.HasValue == true)); 
            }
            // Matches assets of this filter's asset type that have no row for the field at all,
            // plus any asset that has a row for the field with a null date.
            if (_type == 5)
            {
                return list.Where(p => (p.TypeId==_assetTypeId && !p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId)) || p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue.HasValue == false));
            }
            // With both bounds unset there is nothing to compare, so every asset passes.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
            {
                return list;
            }
            // Whether a time was entered is decided before conversion, because a midnight date
            // shifted to another zone would gain hours and would otherwise switch to exact-instant
            // matching.
            var dateWithTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            var dateWithTime2 = _date2.Hour > 0 || _date2.Minute > 0;

            // Conversion runs only when the user's zone Id differs from the local zone Id,
            // ignoring case. MinValue bounds are left alone so they stay recognisable as unset.
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                _date1 = _date1 == DateTime.MinValue ? _date1 : _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                _date2 = _date2 == DateTime.MinValue ? _date2 : _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
            }
            switch (_type)
            {
                
                // Equal: a bound with a time matches that exact instant, and a bare day matches
                // the whole day.
                case 1:
                    if (_date1 == DateTime.MinValue)
                    {
                        return list;
                    }
                    if (dateWithTime1)
                    {
                        return list.Where(p => p.AssetFieldValues.Any(pp => pp.FieldId == _fieldId && pp.DateValue == _date1));
                    }
                    // Half-open day window: a day entered as the 5th at 00:00 matches values from
                    // the 5th at 00:00 up to, but not including, the 6th at 00:00.
                    return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));                    
                // Between inclusive. Equal bounds fall back to the type 1 logic, and a bare-day
                // upper bound is widened to the end of its day.
                case 2:
                    if (_date1 == _date2)
                    {
                        if (dateWithTime1)
                        {
                            return list.Where(p =>p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue == _date1));
                        }
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));
                    }
                    if (_date1 == DateTime.MinValue)
                    {
                        if (dateWithTime2)
                        {
                            return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue <= _date2));
                        }
                        // Without a time, the upper day is kept whole: the 9th becomes 'before the
                        // 10th at 00:00'.
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue < _date2.AddDays(1)));
                    }
                    // Only the lower bound is set: both branches compare with >= _date1, so a bare
                    // day starts at its midnight.
                    if (_date2 == DateTime.MinValue)
                    {
                        if (dateWithTime1)
                        {
                            return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1));
                        }
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1));
                    }
                    // If either bound carries a time, both are compared as exact instants,
                    // inclusive at each end.
                    if (dateWithTime1 | dateWithTime2)
                    {
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1 && pp.DateValue <= _date2));
                    }
                    // Both bounds are bare days: the 3rd to the 9th covers the 3rd from 00:00
                    // through every moment of the 9th.
                    return
                        list.Where(
                            p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1 && pp.DateValue < _date2.AddDays(1)));
                // Between exclusive. Equal bounds are treated as equality, as in type 1, instead
                // of giving an empty range.
                case 3:
                    if (_date1 == _date2)
                    {
                        if (dateWithTime1)
                        {
                            return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue == _date1));
                        }
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1 && pp.DateValue < _date1.AddDays(1)));                        
                    }
                    
                    // Only the upper bound is set: values strictly before it are kept, so a bare
                    // day drops that whole day from its midnight onward.
                    if (_date1 == DateTime.MinValue)
                    {
                        if (dateWithTime2)
                        {
                            return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue < _date2));
                        }
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue < _date2));
                    }
                    if (_date2 == DateTime.MinValue)
                    {
                        if (dateWithTime1)
                        {
                            return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue > _date1));
                        }
                        // A bare lower day is excluded in full: 'after the 3rd' means from the 4th
                        // at 00:00.
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1.AddDays(1)));
                    }
                    // With a time on either bound, both limits are strict instants.
                    if (dateWithTime1 | dateWithTime2)
                    {
                        return list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue > _date1 && pp.DateValue < _date2));
                    }
                    // Both bounds are bare days: exclusive 3rd to 9th keeps the 4th at 00:00 up to
                    // just before the 9th at 00:00, dropping both named days.
                    return
                        list.Where(p => p.AssetFieldValues.Any(pp =>pp.FieldId==_fieldId && pp.DateValue >= _date1.AddDays(1) && pp.DateValue < _date2));
                // Type 0, or any other unrecognised value, leaves the list unfiltered.
                default:
                    return list;
            }
        }

        /// <summary>
        /// Emits one filter row: a label, a select of comparison types and two date inputs. Every
        /// control id and name ends in column_assetTypeId_fieldId, with the prefixes ftt, flt1 and
        /// flt2. These are the keys Init reads, so a posted form maps straight back into this
        /// object, and the label's for attribute points at the first date input.
        /// </summary>
        public string Render()
        {
            var result = new StringBuilder(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                   "<div class=\"filterfield {4}\"><table width=\"100%\"><tr><td class=\"tdlabel\"><label for=\"flt1{0}_{2}_{3}\">{1}</label></td>", _column, _caption,
                                                                                _assetTypeId, _fieldId, _classes));

            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                                        "<td class=\"tdcondition\"><select class=\"form-control flttype fttdate\" id=\"ftt{0}_{1}_{2}\" name=\"ftt{0}_{1}_{2}\">" +
                                        "<option value=\"0\" />", _column,_assetTypeId,_fieldId));
            // Option value 0 is the blank 'no filter' entry; the loop numbers the rest from 1 and
            // marks the current _type as selected.
            for (int i = 0; i < _types.Length; i++)
            {
                result.Append(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i],
                    (_type == i + 1) ? " selected" : ""));
            }
            result.Append("</select></td>");

            // The value attribute holds the display form of each date, and the date attribute
            // holds the invariant form. The first input is hidden for types 4 and 5. The
            // second-date span is hidden for types up to 1 and for 4 and 5, since only the between
            // types use an upper bound.
            result.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                "<td class=\"tdvalue\"><input class=\"form-control datePicker date fltdate {3}\" type=\"text\" id=\"flt1{0}_{6}_{7}\" name=\"flt1{0}_{6}_{7}\" value=\"{1}\" isdate=\"1\" date=\"{8}\" />"+
                " <span class=\"date2 {4}\"> {5} <input class=\"datePicker date\" type=\"text\" id=\"flt2{0}_{6}_{7}\" name=\"flt2{0}_{6}_{7}\" value=\"{2}\" date=\"{9}\" isdate=\"1\"/></span></td></tr></table></div>",
                _column, DateValue(_date1), DateValue(_date2), (_type == 4 || _type == 5 ? "hidden" : ""),
                (_type <= 1 || _type == 4 || _type == 5) ? "hidden" : "", ResourceHelper.GeneralResource("Filter", "And", "и"), _assetTypeId, _fieldId,InvariantFormat(_date1), InvariantFormat(_date2)));           
            return result.ToString();
        }

        /// <summary>
        /// Gives empty text for the sentinel, so the input shows blank instead of the minimum date.
        /// </summary>
        private static string DateValue(DateTime date)
        {
            if (date == DateTime.MinValue)
            {
                return "";
            }
            return date.ToDateString();
        }

        /// <summary>
        /// Each of the three posted values is applied only when its key is present and non-empty,
        /// so a missing key keeps the current value.
        /// </summary>
        public void Init(NameValueCollection req)
        {
            // Dates are read as the input shows them, else in the invariant form that InvariantFormat
            // writes.
            if (!string.IsNullOrEmpty(req["flt1" + _column+"_"+_assetTypeId+"_"+_fieldId]))
            {
                _date1 = FormatHelper.ToFilterDate(req["flt1" + _column + "_" + _assetTypeId + "_" + _fieldId]);
            }
            if (!string.IsNullOrEmpty(req["flt2" + _column + "_" + _assetTypeId + "_" + _fieldId]))
            {
                _date2 = FormatHelper.ToFilterDate(req["flt2" + _column + "_" + _assetTypeId + "_" + _fieldId]);
            }
            if (!string.IsNullOrEmpty(req["ftt" + _column + "_" + _assetTypeId + "_" + _fieldId]))
            {
                // A non-numeric type sets _type to 0, because TryParse always assigns its out
                // parameter.
                int.TryParse(req["ftt" + _column + "_" + _assetTypeId + "_" + _fieldId], out _type);
            }
        }

        public string GroupName { get; set; }
        
        /// <summary>
        /// Example: "Created_3_17" gives column "Created", asset type 3 and field 17. Fewer than
        /// three parts throws at the indexer, and a part that is not a number leaves that id at 0.
        /// </summary>
        private void ParseInitialData(string str)
        {
            String[] pair = str.Split('_');
            _column = pair[0];
            int.TryParse(pair[1], out _assetTypeId);
            int.TryParse(pair[2], out _fieldId);
        }

        /// <summary>
        /// Serialises the state in the key shape Init reads, writing an unset bound as an empty
        /// value; returns empty when no type is chosen. Example: column Created, ids 3 and 17, type
        /// 2 and only the first date set gives
        /// fttCreated_3_17=2&amp;flt1Created_3_17=(date)&amp;flt2Created_3_17= with nothing after
        /// the last '='.
        /// </summary>
        public override string ToString()
        {
            if (_type <= 0)
            {
                return string.Empty;
            }
            return string.Format(
                "ftt{0}_{4}_{5}={1}&flt1{0}_{4}_{5}={2}&flt2{0}_{4}_{5}={3}",
                _column, _type, InvariantFormat(_date1), InvariantFormat(_date2), _assetTypeId, _fieldId);
        }

        /// <summary>
        /// Empty for the sentinel; otherwise the culture-independent form shared by ToString and
        /// the date attribute in Render.
        /// </summary>
        private static string InvariantFormat(DateTime date)
        {
            return date == DateTime.MinValue ? "" : date.ToDateStringInvariant();
        }

        /// <summary>
        /// Builds a SQL WHERE fragment over rows that have a TypeId and an XML Data column, reading
        /// the field as the text of /data/field with the matching id attribute. Returns empty when
        /// there is nothing to test.
        /// </summary>
        public string ToSQLString()
        {
            // Local copies again keep the stored bounds unchanged by the conversion below.
            var _date1 = this._date1;
            var _date2 = this._date2;
            // Defined and undefined only test whether the field's text is non-empty or empty,
            // limited to this asset type.
            if (_type == 4)
            {
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != ''", _assetTypeId, _fieldId); 
            }
            if (_type == 5)
            {
                return string.Format("TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) = ''", _assetTypeId, _fieldId);
            }
            if (_userTimeZoneInfo != null && _userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                // Here, unlike in Filter, only dates that carry a time are converted.
                _date1 = (_date1.Hour > 0 || _date1.Minute > 0) ? _date1.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id) : _date1;
                _date2 = (_date2.Hour > 0 || _date2.Minute > 0) ? _date2.ConvertToTimeZone(_userTimeZoneInfo.Id, TimeZoneInfo.Local.Id) : _date2;
                
            }


            // Checked after conversion. A MinValue bound is never converted, because its hour and
            // minute are both 0.
            if (_date1 == DateTime.MinValue && _date2 == DateTime.MinValue)
                return string.Empty;
            // DATEDIFF runs in minutes ('n') when the lower bound has a time and in days ('dd')
            // otherwise. When only the upper bound is set, _date1 is MinValue, so the unit is
            // always days. In days, DATEDIFF counts midnight crossings, so a stored 18:00 on the
            // bound's day gives 0 and counts as that day.
            var dateWithTime1 = _date1.Hour > 0 || _date1.Minute > 0;
            
            switch (_type)
            {
                case 1:
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Empty;
                    }
                    // Style 103 in CONVERT reads both sides as day/month/year. DATEDIFF(unit,
                    // stored, bound) is the bound minus the stored value, so 0 means the same day
                    // or the same minute.
                    return string.Format(
                        "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0",
                        _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date1.ToSqlDate());                    
                case 2:
                    if (_date1 == _date2)
                    {
                        return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Only an upper bound: bound minus stored >= 0 keeps values on or before it.
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) >= 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date2.ToSqlDate());
                    }
                    // Only a lower bound: lower minus stored <= 0 keeps values on or after it.
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) <= 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // Argument {4} is _date1 and {3} is _date2, so the stored value must be no
                    // earlier than the lower bound and no later than the upper one. Example in
                    // days: a value stored on the 5th with bounds the 3rd and the 9th gives 3-5 =
                    // -2 <= 0 and 9-5 = 4 >= 0, so it matches.
                    return string.Format( 
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) <= 0 AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) >= 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());                   
                
                // The exclusive forms use strict signs, and equal bounds fall back to a same-day
                // or same-minute match.
                case 3:
                    if (_date1 == _date2)
                    {
                        return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) = 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // A result > 0 keeps values strictly before the upper bound.
                    if (_date1 == DateTime.MinValue)
                    {
                        return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max))  ,103),CONVERT(datetime,'{3}',103)) > 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date2.ToSqlDate());
                    }
                    // A result < 0 keeps values strictly after the lower bound.
                    if (_date2 == DateTime.MinValue)
                    {
                        return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])')AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) ,103),CONVERT(datetime,'{3}',103)) < 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date1.ToSqlDate());
                    }
                    // With day units, bounds the 3rd and the 9th keep the 4th through the 8th,
                    // since both named days give 0.
                    return string.Format(
                            "TypeId={0} AND CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)) != '' AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{4}',103)) < 0 AND " +
                                    " DATEDIFF({2},CONVERT(datetime, CAST(Data.query('data(/data/field[@id=\"{1}\"])') AS nvarchar(max)), 103),CONVERT(datetime,'{3}',103)) > 0",
                            _assetTypeId, _fieldId, dateWithTime1 ? "n" : "dd", _date2.ToSqlDate(), _date1.ToSqlDate());
                // Type 0 and unrecognised types add no condition.
                default:
                    return string.Empty ;
            }            
        }
    }
}
