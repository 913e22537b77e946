using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Domain.Models;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>Which users a TaskUser picker lists.</summary>
    public enum SelectMode { None, Self, Executors, ExecutorsInGroup, Observers, Coordinators, PossibleCoordinators, Creators }

    /// <summary>Group of notification templates chosen when a template is created.</summary>
    public enum TemplateTypeTempGroup { AllAlerts = 0, EmailNotification = 1, Sms = 2 }

    /// <summary>Action names of the list views that follow the manual order.</summary>
    public enum ViewAsNameEnum { list, select, selectlist }

    /// <summary>TypeId of the usage events logged by reports.</summary>
    public enum EventType { Report = 1 }

    /// <summary>Company tree filter over a path column, fed by companies.</summary>
    public class CompanyFilterCondition<TEntity> : TreeFilterCondition<TEntity> where TEntity : class, new()
    {
        public CompanyFilterCondition(string column, string caption, IQueryable<Company> companies, string valuefield = "Path", string displayfield = "FullName", string classes = "")
            : base(column, caption, companies.Select(c => new PathEntity { Id = c.Id, Path = c.Path, FullName = c.FullName }), valuefield, displayfield, classes) { }
    }
}
