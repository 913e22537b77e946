/*
 * Filters tasks by whether a given user has viewed them since their last change. Init reads the
 * condition code from the request and Filter applies it to a task query. ToSQLString expresses the
 * same choice as SQL text on the column, and Render and ToString write the ftt key that Init reads
 * back.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;


namespace AlraNix.Domain.Filters;
public class TaskViewFilterCondition:BaseFilterCondition,IFilterCondition<Models.Task>,IFilterCondition
{
    private string _column;

    private readonly string _caption;
    /// <summary>
    /// The user whose visits are checked; the two-argument constructor leaves it at 0.
    /// </summary>
    private readonly int _userId;
    // что означает значение _value:
    // 0 - значение не выбрано или не интересует
    // 1 - не просмотрена
    // 2 - просмотрена
    private int _type;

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

    public string SafeColumn => _column.Replace('.','_');

    private readonly string[] _types = new[] { ResourceHelper.GeneralResource("Filter", "Yes", "Да"), ResourceHelper.GeneralResource("Filter", "No", "Нет") };


    public TaskViewFilterCondition(string column, string caption, int userid, string classes)
    : base(classes)
    {
        _column = column;
        _caption = caption;
        _userId = userid;
    }

    public TaskViewFilterCondition(string column, string caption) : this(column, caption, 0, "") { }
    public TaskViewFilterCondition(string column, string caption, int userid) : this(column, caption, userid, "") { }

    public void Init(NameValueCollection req)
    {
        if (!string.IsNullOrEmpty(req["ftt" + SafeColumn]))
        {
            int.TryParse(req["ftt" + SafeColumn], out _type);
        }
    }

    public string GroupName { get; set; }

    public IQueryable<Models.Task> Filter(IQueryable<Models.Task> list)
    {
        switch (_type)
        {
            // A visit counts only if its TaskView time is later than the task's Changed time. Code
            // 1 therefore also keeps tasks that were seen only before their last change, and code
            // 2 keeps exactly the remaining tasks.
            case 1:
                // не просмотрено
                return list.Where(t => !t.VisitedTasks.Any(vt => vt.UserId == _userId && vt.TaskView.HasValue && vt.TaskView.Value > t.Changed));
            case 2:
                // просмотрено
                return list.Where(t => t.VisitedTasks.Any(vt => vt.UserId == _userId && vt.TaskView.HasValue && vt.TaskView > t.Changed));
        }

        return list;
    }

    public string Render()
    {
        var sb = new StringBuilder();
        // The hint popup has the fixed id taskviewhint, and the [?] link shows and hides it on
        // hover.
        sb.Append("<div class=\"filterfield " + _classes + "\"><table><tr><td class=\"tdlabel\"><label for=\"flt" + SafeColumn + "\">")
            .Append(_caption)
            .Append("&nbsp;<a class=\"small\" href=\"#\"onmouseover=\"$('#taskviewhint').show();\" onmouseout=\"$('#taskviewhint').hide();\" onclick=\"return false;\">[?]</a>")
            .Append("</label>");
        sb.Append("<div class=\"popupwrapper3 indent20 hidden\" id=\"taskviewhint\">")
            .Append("<div class=\"popup\">")
            .Append("<div class=\"details\">");
        sb.Append("<span>").Append(ResourceHelper.GeneralResource("Filter.TaskViewFilter")).Append("</span>");
        sb.Append("</div></div></div>");
        sb.Append("</td>");

        // The first caption maps to code 1 and the second to code 2; value 0 means no condition.
        sb.Append(string.Format(CultureInfo.InvariantCulture, "<td class=\"tdcondition\"><select class=\"form-control flttype\" id=\"ftt{0}\" name=\"ftt{0}\"><option value=\"0\" />", SafeColumn));
        for (var i = 0; i < _types.Length; i++)
            sb.Append(string.Format(CultureInfo.InvariantCulture, "<option value=\"{0}\" {2}>{1}</option>", i + 1, _types[i], _type == i + 1 ? " selected" : ""));

        sb.Append("</select></td><td class=\"tdvalue\">&nbsp;</td></tr></table></div>");
        return sb.ToString();
    }

    public override string ToString()
    {
        // Writes the key with the raw column name. For a column without dots this is the same key
        // Init reads, for example fttViewed=1.
        return _type > 0 ? string.Format("ftt{0}={1}", _column, _type) : string.Empty;
    }

    public string ToSQLString()
    {
        switch (_type)
        {
            case 1:
                // Treats the column as a nullable flag in which NULL counts as 0: code 1 needs the
                // flag set to 1, and code 2 matches 0 or NULL.
                return string.Format("ISNULL({0},0)=1", _column);
            case 2:
                return string.Format("ISNULL({0},0)=0", _column);
        }
        return string.Empty;
    }
}
