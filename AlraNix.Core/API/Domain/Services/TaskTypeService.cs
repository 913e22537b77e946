using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Security;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using TaskTypeFieldView = AlraNix.API.Domain.Models.Views.TaskTypeFieldView;
using TaskTypeView = AlraNix.API.Domain.Models.Views.TaskTypeView;

namespace AlraNix.API.Domain.Services
{
    public class TaskTypeService : BaseService, ITaskTypeService
    {
        private IQueryable<TaskType> FilterTypeList(IAlraNixIdentity identity, IQueryable<TaskType> typeQuery, TaskTypeFilter filter)
        {
            if (filter != null)
            {
                // Filter dates arrive in the user's time zone and are converted to server-local
                // time before being compared with Changed.
                if (filter.ChangedLessThan.HasValue)
                    typeQuery = typeQuery.Where(x => x.Changed <= FormatHelper.ConvertToTimeZone(filter.ChangedLessThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));

                if (filter.ChangedMoreThan.HasValue)
                    typeQuery = typeQuery.Where(x => x.Changed >= FormatHelper.ConvertToTimeZone(filter.ChangedMoreThan.Value, identity.TimeZoneId, TimeZoneInfo.Local.Id));

                // The requested date is treated as a whole day in the user's time zone. It is
                // converted to server-local time as a half-open range from midnight to the next
                // midnight.
                if (filter.Changed.HasValue)
                    typeQuery = typeQuery.Where(t => t.Changed >= FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.Changed < FormatHelper.ConvertToTimeZone(filter.Changed.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                
                // Any value of HasFields, including false, restricts the list to types that have
                // fields.
                if (filter.HasFields.HasValue)
                    typeQuery = typeQuery.Where(x => x.TaskTypeFields.Any());
            };

            return typeQuery;
        }

        public TaskTypeListView GetAll(IAlraNixPrincipal principal, AlraNixDataContext dc, int serviceid = 1, string include = null, string fields = null, TaskTypeFilter typeFilter = null, bool archive = false, int pagesize = 25, int page = 1)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            string baseUrl = ApiUrlHelper.GetBaseUrl();

            // A serviceid of zero or less lists every type across services. In that case no
            // CanCreateTask flag is produced.
            IQueryable<TaskType> query = serviceid <= 0 ? dc.TaskTypes.AsQueryable() :
                                                                dc.ServiceTaskTypes.Where(x => x.ServiceId == serviceid).Select(x => x.TaskType);

            // When archive is true, archived types are returned along with active ones. Otherwise
            // only non-archived types are returned.
            var sql = query.Where(x => (archive || (!archive && !x.IsArchive)));

            sql = FilterTypeList(identity, sql, typeFilter);

            var propertyList = (from property in typeof(TaskTypeView).GetProperties() select property.Name).ToList();
            // When fields is null, every TaskTypeView property is selected. Names are matched
            // exactly after spaces are removed.
            var useFields = fields != null ? fields.Replace(" ", "").Split(',').ToList() : propertyList;

            var hasFieldId = useFields.Contains("Id");
            var hasFieldName = useFields.Contains("Name");
            var hasFieldDescription = useFields.Contains("Description");
            var hasFieldIsArchive = useFields.Contains("IsArchive");
            var hasFieldImage16Url = useFields.Contains("Image16Url");
            var hasFieldChanged = useFields.Contains("Changed");

            // Image16Url is not stored. The stored Image16 column is selected instead, and the URL
            // is built from it per row.
            if (hasFieldImage16Url)
            {
                useFields.Remove("Image16Url");
                useFields.Add("Image16");
            }

            // Id is always selected so the CanCreateTask lookup has a key. It is written to the
            // result only when the caller asked for it.
            useFields.Add("Id");
            useFields = useFields.Distinct().ToList();

            IQueryable<dynamic> orderedQuery = sql.OrderBy(x => x.SortOrder).SelectDynamic(useFields).Cast<dynamic>();

            // Paginate must run before Skip/Take, because it sets Page and PageSize from the total
            // count of the filtered query.
            Paginate(sql.Count(), pagesize, page);
            var pageQuery = orderedQuery.Skip((Page - 1) * PageSize).Take(PageSize);

            var typeList = new List<dynamic>();
            string taskTypesImageFolderUrl = ApiUrlHelper.GetTaskTypesImageFolderUrl(baseUrl);
            int[] permittedServices = new int[] { };
            if (serviceid > 0)
            {
                // This holds the ids of the types the current user may create in this service. It
                // is used to set CanCreateTask for each row.
                permittedServices = Service.GetTaskTypesByUserId(AuthHelper.GetIdentityId(), serviceid, dc).Select(x => x.Id).ToArray(); ;
            }

            foreach (var type in pageQuery)
            {
                // Only rows actually returned on this page are counted.
                CountOnPage++;

                dynamic res = new System.Dynamic.ExpandoObject();

                if (hasFieldId)
                    res.Id = type.Id;

                if (hasFieldName)
                    res.Name = type.Name;

                if (hasFieldDescription)
                    res.Description = type.Description;

                if (hasFieldIsArchive)
                    res.IsArchive = type.IsArchive;

                if (hasFieldImage16Url)
                    res.Image16Url = taskTypesImageFolderUrl + type.Image16;

                // Changed is stored in server-local time and converted back to the user's zone for
                // output.
                if (hasFieldChanged)
                    res.Changed = FormatHelper.ConvertToTimeZone(type.Changed, identity.TimeZoneId);

                if (serviceid > 0)
                    res.CanCreateTask = permittedServices.Contains((int)type.Id);

                typeList.Add(res);
            }

            var pageItem = new Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            var result = new TaskTypeListView()
            {
                Paginator = pageItem,
                TaskTypes = typeList
            };

            return result;

        }

        public TaskTypeView Get(AlraNixDataContext dc, IAlraNixIdentity identity, int id, int serviceid = -1)
        {
            string baseUrl = ApiUrlHelper.GetBaseUrl();

            // A service is required because field visibility and rights depend on the user's role
            // in that service.
            if (serviceid < 1)
                throw new Exception("You must also specify the ID service");

            TaskTypeView res = new TaskTypeView();

            // Deleted memberships do not count. Without an active membership, the request is
            // refused.
            var serviceUser = dc.ServiceUserSimplyViews.FirstOrDefault(su => su.ServiceId == serviceid && su.UserId == identity.Id && !su.IsDeleted);
            if (serviceUser == null)
                throw new Exception($"The user has no permission to service with ID = {serviceid}");

            int serviceUserRoleId = serviceUser.RoleId;

            var type = dc.TaskTypes.FirstOrDefault(x => x.Id == id);
            if (type == null)
                throw new Exception($"Нет типа заявок с ID = {id}");

            string taskTypesImageFolderUrl = ApiUrlHelper.GetTaskTypesImageFolderUrl(baseUrl);

            res.Description = type.Description;
            res.Id = id;
            res.Image16Url = taskTypesImageFolderUrl + type.Image16;
            res.IsArchive = type.IsArchive;
            res.Name = type.Name;
            res.Changed = FormatHelper.ConvertToTimeZone(type.Changed, identity.TimeZoneId);

            List<MainFieldView> mainFields = new List<MainFieldView>();
            if (type.TaskTypeMainFields.Any())
            {
                foreach (var mainField in type.TaskTypeMainFields)
                {
                    var mainFieldConfig = TaskMainFieldConfiguration.GetMainField((TaskMainFieldsEnum)mainField.MainField);
                    mainFields.Add(new MainFieldView
                    {
                        Alias = Enum.GetName(typeof(TaskMainFieldsEnum), mainField.MainField),
                        MainField = mainField.MainField,
                        DefaultName = mainFieldConfig.DefaultName,
                        CustomName = mainField.Name,
                        Hint = mainField.Hint,
                        DefaultValue = mainField.DefaultValue
                    });
                }
            }
            res.MainFields = mainFields;

            res.TaskTypeFields = new List<TaskTypeFieldView>();
            // A field is kept when the user's role has a permission row that allows input or sets
            // edit rights either way, or when no permission row exists for that role at all.
            // Fields whose only row for the role has neither input nor an edit value are hidden.
            List<TaskTypeField> properTaskTypeFields = type.TaskTypeFields.Where(x =>
                    x.TaskTypeFieldPermissions.Any(y => y.RoleId == serviceUserRoleId && (y.CanInput || y.CanEdit.HasValue)) ||
                    x.TaskTypeFieldPermissions.All(p => p.RoleId != serviceUserRoleId)).ToList();

            // This flattens the field tree depth-first, so each container comes before its
            // children. A field is kept only when its chain of ContainerId values leads back to a
            // top-level field with a null ContainerId.
            properTaskTypeFields = GetTaskTypeFieldFlatList(properTaskTypeFields, null);

            int[] taskTypeFieldIds = properTaskTypeFields.Select(x => x.Id).ToArray();
            //  MSSQL не допускает запроса WHERE с IN более 2000 значениями,
            //  если их будет больше -> будет ошибка
            TaskTypeComboBox[] taskTypeFieldComboBoxes = TaskTypeComboBox.GetActuals(dc)
                .InRange(wr => wr.TaskTypeFieldId, 2000, taskTypeFieldIds)
                .ToArray();

            foreach (var field in properTaskTypeFields)
            {
                var fieldView = new TaskTypeFieldView
                {
                    FieldTypeId = field.FieldTypeId,
                    Hint = field.Hint,
                    Id = field.Id,
                    IsRequired = field.IsRequired,
                    Name = field.Name,
                    Unit = field.Unit,
                    ContainerId = field.ContainerId,
                    SortOrder = field.SortOrder
                };

                // For a checkbox, any stored non-null default becomes "True" and a null default
                // becomes "False".
                if (field.FieldType == FieldType.Bool)
                    fieldView.DefaultValue = field.DefaultValue == null ? bool.FalseString : bool.TrueString;
                else fieldView.DefaultValue = field.DefaultValue;

                // Rights is a bit mask. 1 means edit is explicitly denied, 2 means edit is
                // explicitly allowed, and 4 means input is allowed. For example, CanEdit true with
                // CanInput gives 6. With no permission row for the role, Rights keeps its initial
                // value.
                var fieldPermission = field.TaskTypeFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUserRoleId);
                if (fieldPermission != null)
                {
                    if (fieldPermission.CanEdit.HasValue && fieldPermission.CanEdit.Value == false)
                        fieldView.Rights += 1;
                }

                if (fieldPermission != null)
                {
                    if (fieldPermission.CanEdit.HasValue && fieldPermission.CanEdit.Value == true)
                        fieldView.Rights += 2;
                }

                if (fieldPermission != null && fieldPermission.CanInput == true)
                    fieldView.Rights += 4;

                // The option lists were fetched in one batch above. Each field picks out only its
                // own entries here.
                var taskTypeComboBoxes = taskTypeFieldComboBoxes.Where(x => x.TaskTypeFieldId == field.Id).ToList();
                if (taskTypeComboBoxes.Any())
                    fieldView.TaskTypeComboBoxes = GetTaskTypeComboBoxes(taskTypeComboBoxes);

                res.TaskTypeFields.Add(fieldView);
            }



            return res;
        }

        private List<TaskTypeField> GetTaskTypeFieldFlatList(List<TaskTypeField> taskTypeFields, int? containerId)
        {
            var res = new List<TaskTypeField>();

            // SortOrder holds up to three "|" separated numbers, used in that order as sort keys.
            // A missing or non-numeric part counts as 0. For example, "3|1" gives the keys 3, 1,
            // 0. Empty parts are removed before indexing, so "|2" gives 2 as the first key.
            Func<string, int, int> getOrderNum = (str, i) =>
            {
                var strArr = (str ?? "").Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.ToInteger().GetValueOrDefault()).ToArray();
                if (strArr.Length <= i)
                    return 0;

                return strArr[i];
            };

            // The recursion keeps the siblings' order inside each container. Fields sit directly
            // after their parent, with that parent's whole subtree following it.
            foreach (var f in taskTypeFields
                .Where(s => s.ContainerId == containerId)
                .OrderBy(s => getOrderNum(s.SortOrder, 0))
                .ThenBy(s => getOrderNum(s.SortOrder, 1))
                .ThenBy(s => getOrderNum(s.SortOrder, 2))
                .ToList())
            {
                res.Add(f);
                res.AddRange(GetTaskTypeFieldFlatList(taskTypeFields, f.Id));
            }

            return res;
        }

        public List<TaskTypeComboBoxView> GetTaskTypeComboBoxes(IEnumerable<TaskTypeComboBox> taskTypeComboBoxes)
        {
            if (taskTypeComboBoxes == null)
                throw new ArgumentNullException("taskTypeComboBoxes");

            var result = new List<TaskTypeComboBoxView>();
            Action<int> getChilds = null;
            getChilds = (taskTypeComboBoxId) =>
            {
                // This walks the children depth-first in SortOrder, so every option is followed by
                // its descendants. Options whose parent is not in the given set are never reached.
                foreach (var c in taskTypeComboBoxes.Where(x => x.ParentId == taskTypeComboBoxId).ToArray().OrderBy(x => x.SortOrder))
                {
                    result.Add(new TaskTypeComboBoxView
                    {
                        Id = c.Id,
                        Name = c.Name,
                        ParentId = c.ParentId,
                        Path = c.Path
                    });

                    getChilds(c.Id);
                }
            };

            // The roots are the options with no parent. Each root is emitted before its subtree.
            foreach (var parent in taskTypeComboBoxes.Where(x => x.ParentId == null).OrderBy(x=>x.SortOrder))
            {
                result.Add(new TaskTypeComboBoxView
                {
                    Id = parent.Id,
                    Name = parent.Name,
                    ParentId = parent.ParentId,
                    Path = parent.Path
                });

                getChilds(parent.Id);
            }

            return result;
        }
    }
}
