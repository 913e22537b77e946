/*
 * Fills macro values for a user, company, asset or task, then replaces %name% placeholders in a
 * spreadsheet shared string table or in a Word body. A Set*Macroses call has to run before
 * replacement. It stores plain values in _macros, prebuilt table-row XML in _list, id-keyed
 * extended field values matched by pattern and, for tasks, a coordination-list renderer that runs
 * later. ReplaceInnerXml and ReplaceMacroses read that shared state: a placeholder is looked up as
 * a plain macro, then as a parametric one, then as an extended field, and an unknown simple name
 * is replaced with nothing. Names containing "tbl" or "tr" are table or row macros, which the Word
 * path expands and the spreadsheet path deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.ViewModels;
using LinqKit;
using CommonHelpers = AlraNix.Common.Helpers;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Holds the macro state for one entity at a time. Each setter reassigns only the fields it
    /// fills, so a field it does not assign keeps what an earlier call on the same instance left
    /// there; for example, SetCompanyMacroses leaves _additionalFieldMacrossesList and
    /// _parametricTaskMacrosList as they were.
    /// </summary>
    public class ExportTemplateMacros
    {
        /// <summary>
        /// Maps a plain macro name to its raw value. Plain values are HTML-encoded only when
        /// substituted, while entries whose name contains "tbl" hold table markup that is used as
        /// XML without encoding.
        /// </summary>
        private Dictionary<string, string> _macros = null;
        /// <summary>
        /// Maps a row macro name to complete w:tr XML strings built by GetRows; only the Word path
        /// reads it, appending each string as a new table row.
        /// </summary>
        private Dictionary<string, List<string>> _list = null;
        /// <summary>
        /// Pairs a name pattern with an id-to-value map for placeholders written as name{id}, such
        /// as extendedTaskField{12}; ReplaceAdditionalField tries each pair in list order.
        /// </summary>
        private List<AdditionalFieldMacros> _additionalFieldMacrossesList = null;
        /// <summary>
        /// Macros whose value is computed by a delegate at replacement time; only SetTaskMacroses
        /// assigns this list.
        /// </summary>
        private List<ParametricTaskMacros> _parametricTaskMacrosList = null;

        /// <summary>
        /// Returns without assigning any field when user is null, so replacement then works on
        /// whatever state the instance already had.
        /// </summary>
        public void SetUserMacroses(AlraNixDataContext dc, int entityId, User user, List<UserField> userFields, string userTimeZoneId)
        {
            if (user == null)
            {
                return;
            }

            // A lazy query of the user's non-empty custom field values rendered in the "excel"
            // form. GenerateTable enumerates it once and ToDictionary enumerates it again, so
            // User.GetAttribute runs once per enumeration.
            var extendedUserFields = userFields.Select(s => new
            {
                s.Id,
                s.Name,
                value = User.GetAttribute(user.Id, s, "excel", userTimeZoneId, user.UserData?.Data,
                    dc.UserFiles.Where(p => p.UserId == user.Id))
            }).Where(p => !string.IsNullOrEmpty(p.value));

            // Replaces _macros as a whole. Display texts pass through RemoveTags and ReplaceAmp
            // where shown, and properties mapped directly may be null, which blanks the
            // placeholder. dynamicfieldstbl holds two-column name/value table markup, built only
            // when the user has UserData. Because its name contains "tbl", the Word path inserts
            // it as a table.
            _macros = new Dictionary<string, string>()
            {
                {
                    "username", user.Name != null
                        ? FormatHelper.ReplaceAmp(FormatHelper.RemoveTags(user.Name))
                        : ""
                },
                {
                    "userrole", user.Role != null
                        ? FormatHelper.ReplaceAmp(FormatHelper.RemoveTags(user.Role.Name))
                        : ""
                },
                {
                    "userposition", FormatHelper.ReplaceAmp(user.Position)
                },
                {
                    "usermobilephone", user.MobilePhone ?? string.Empty
                },
                {
                    "useremail", FormatHelper.ReplaceAmp(user.Email)
                },
                {
                    "userphone", FormatHelper.ReplaceAmp(user.Phone)
                },
                {
                    "usercompany", user.Company != null
                        ? FormatHelper.ReplaceAmp(FormatHelper.RemoveTags(user.Company.FullName))
                        : ""
                },
                {
                    "userlogin", FormatHelper.ReplaceAmp(user.Login)
                },
                {
                    "userservicedeskpath", FormatHelper.ReplaceAmp(user.ServiceDeskPath)
                },
                {
                    "userisarchive", user.IsArchive ? ResourceHelper.GeneralResource("User.IsArchive") : ""
                },
                {
                    "usercomments", user.Comments != null
                        ? FormatHelper.ReplaceAmp(FormatHelper.RemoveTags(user.Comments))
                        : ""
                },
                {
                    "usertimezone", user.TimeZone
                },
                {
                    "usercurrentlanguage", user.CurrentLanguage
                },
                {
                    "dynamicfieldstbl", user.UserData != null
                        ? GenerateTable(extendedUserFields.Select(s => new List<string>() { s.Name, s.value })
                            .ToList())
                        : ""
                },
            };


            // Exposes the same non-empty values by field id for %extendedUserField{id}%. An id
            // whose value was empty is absent from the map, so its placeholder is replaced with
            // nothing.
            _additionalFieldMacrossesList = new List<AdditionalFieldMacros>();
            _additionalFieldMacrossesList.Add(new AdditionalFieldMacros()
            {
                Macross = "extendedUserField{[0-9]+}",
                AdditionalFieldValues = extendedUserFields.ToDictionary(p => p.Id, p => p.value)
            });


            // One row per service membership, holding the service name and the role name.
            var userServices = new List<List<string>>();
            userServices.AddRange(
                user.ServiceUserSimplyViews.Select(serviceUser =>
                    new List<string> { serviceUser.Service.Name, serviceUser.Role.Name }).ToList()
            );


            // userservicestr is always set. The two asset row groups below are added only when the
            // user has such items; otherwise their placeholders are removed in Word and no rows
            // are appended.
            _list = new Dictionary<string, List<string>>()
            {
                {
                    "userservicestr", GetRows(userServices)
                },
            };

            // Rows of asset type name and tag-stripped asset name for the assets the user owns.
            if (user.AssetOwner.Count > 0)
            {
                userServices = new List<List<string>>();
                userServices.AddRange(user.AssetOwner.Select(model =>
                    new List<string>
                    {
                        model.AssetType.Name,
                        FormatHelper.RemoveTags(model.Name)
                    }).ToList());
                _list.Add("userassetsownertr", GetRows(userServices));
            }

            // Four columns per link: the first asset's type name, its tag-stripped name, the link
            // type name and the description.
            if (user.AssetLinks.Count > 0)
            {
                userServices = new List<List<string>>();
                userServices.AddRange(user.AssetLinks.Select(model =>
                    new List<string>
                    {
                        model.FirstAsset.AssetType.Name,
                        FormatHelper.RemoveTags(model.FirstAsset.Name),
                        model.AssetLinkType.Name,
                        model.Description
                    }).ToList());
                _list.Add("userassetslinkstr", GetRows(userServices));
            }
        }

        /// <summary>
        /// Builds plain and row macros for a company. It does not assign the extended-field or
        /// parametric lists, so those placeholders resolve against what an earlier setter left.
        /// </summary>
        public void SetCompanyMacroses(AlraNixDataContext dc, int entityId, Company company)
        {
            // Address, Email and Comment are read through GetCustomAttribute with the data
            // context; the other entries copy company properties directly, and a null property
            // blanks its placeholder.
            _macros = new Dictionary<string, string>()
            {
                {
                    "companyname", company.Name != null ? FormatHelper.RemoveTags(company.Name) : ""
                },
                {
                    "companyisarchive", company.IsArchive ? ResourceHelper.GeneralResource("Company.IsArchive") : ""
                },
                {
                    "companydomains", company.Domain
                },
                {
                    "companyservicedeskpath", company.ServiceDeskPath
                },
                {
                    "companytimezone", company.TimeZone
                },
                {
                    "companylanguage", company.CurrentLanguage
                },
                {
                    "companyaddress", company.GetCustomAttribute(dc, CompanyCustomAttributeType.Address)
                },
                {
                    "companyemail", company.GetCustomAttribute(dc, CompanyCustomAttributeType.Email)
                },
                {
                    "companyweb", company.WEB
                },
                {
                    "companycontactperson", company.ContactPerson != null ? company.ContactPerson.Name : ""
                },
                {
                    "companyphone", company.Phone
                },
                {
                    "companycomment", company.GetCustomAttribute(dc, CompanyCustomAttributeType.Comment)
                }
            };

            // The leader is the first manager not marked as a substitute; if there is none,
            // companyleader is empty.
            var leader = company.CompanyManagers.FirstOrDefault(m => !m.IsSubstitute);
            _macros.Add("companyleader", leader != null ? leader.User.Name : "");

            // Joins all substitute managers into one string; two substitutes named A and B give
            // "A, B".
            _macros.Add("alternateleader",
                company.CompanyManagers != null
                    ? GetList(company.CompanyManagers.Where(m => m.IsSubstitute).Select(m => m.User.Name).ToList())
                    : string.Empty);
            // Department names are sorted alphabetically and joined with commas.
            _macros.Add("subcompanies",
                company.Departments != null
                    ? GetList(company.Departments.OrderBy(m => m.Name).Select(m => m.Name).ToList())
                    : string.Empty);

            // _list is reset even when none of the row groups below gets added.
            var companyServices = new List<List<string>>();
            _list = new Dictionary<string, List<string>>();
            if (company.ServiceCompanies.Count > 0)
            {
                // Four columns per service: code, name, the workflow name obtained through
                // GetWorkflow, and the description.
                companyServices.AddRange(company.ServiceCompanies.Select(servicecomp => new List<string>
                {
                    servicecomp.Service.Code,
                    servicecomp.Service.Name,
                    servicecomp.Service.GetWorkflow(dc).Name,
                    servicecomp.Service.Description
                }).ToList());
                _list.Add("companyservicestr", GetRows(companyServices));
            }

            if (company.AssetLinks.Count > 0)
            {
                companyServices = new List<List<string>>();
                companyServices.AddRange(company.AssetLinks.Select(model =>
                    new List<string>
                    {
                        model.FirstAsset.AssetType.Name,
                        FormatHelper.RemoveTags(model.FirstAsset.Name),
                        model.AssetLinkType.Name,
                        model.Description
                    }).ToList());
                _list.Add("companyassetstr", GetRows(companyServices));
            }

            // Six columns per user. The mobile and office phones are concatenated without a
            // separator, so "123" and "456" give "123456".
            if (company.CompanyUsers.Count > 0)
            {
                companyServices = new List<List<string>>();
                companyServices.AddRange(company.CompanyUsers.Select(user =>
                    new List<string>
                    {
                        FormatHelper.RemoveTags(user.Name), user.Login, user.Email, user.MobilePhone + user.Phone,
                        user.Role != null ? user.Role.Name : "", user.Position
                    }).ToList());
                _list.Add("companyuserstr", GetRows(companyServices));
            }
        }

        /// <summary>
        /// Builds plain, extended-field and row macros for an asset. Only fields whose TypeId
        /// equals the asset's type are considered, and their values are rendered in the "excel"
        /// form together with the asset's files.
        /// </summary>
        public void SetAssetMacroses(AlraNixDataContext dc, Asset asset, List<AssetTypeField> assetFields,
            string userTimeZoneId)
        {
            var extendedAssetFields = assetFields.Where(p => p.TypeId == asset.TypeId).Select(s => new
            {
                s.Id,
                s.Name,
                value = asset.GetAttribute(asset.Id, s, "excel", userTimeZoneId, asset.Data,
                    dc.AssetFiles.Where(p => p.AssetId == asset.Id))

            }).Where(p => !string.IsNullOrEmpty(p.value));

            // Created is compared with its default value and Changed is checked with HasValue, so
            // a missing date gives an empty string rather than a converted timestamp. Both dates
            // are converted to the user's time zone and printed with the default ToString.
            _macros = new Dictionary<string, string>()
            {
                {
                    "assetname", asset.Name != null ? FormatHelper.RemoveTags(asset.Name) : ""
                },
                {
                    "assetinventorynumber", asset.InventoryNumber
                },
                {
                    "assetisarchive", asset.IsArchive ? ResourceHelper.GeneralResource("asset.IsArchive") : ""
                },
                {
                    "assettype", asset.AssetType != null ? FormatHelper.RemoveTags(asset.AssetType.Name) : ""
                },
                {
                    "assetparent", asset.Parent != null ? FormatHelper.RemoveTags(asset.Parent.Name) : ""
                },
                {
                    "assetowner", asset.Owner != null ? asset.Owner.Name : ""
                },
                {
                    "assetnote", asset.Comment != null ? FormatHelper.RemoveTags(asset.Comment) : ""
                },
                // Dynamic fields
                {
                    "dynamicfieldstbl", asset.Data != null
                        ? GenerateTable(extendedAssetFields.Select(s => new List<string>() { s.Name, s.value })
                            .ToList())
                        : ""
                },

                {
                    "assetcreateddate", asset.Created != default
                        ? FormatHelper.ConvertToTimeZone(asset.Created, userTimeZoneId).ToString()
                        : ""
                },
                {
                    "asseteditdate", asset.Changed.HasValue
                        ? FormatHelper.ConvertToTimeZone(asset.Changed, userTimeZoneId).ToString()
                        : ""
                },
                {
                    "assetcreator", asset.Creator != null ? FormatHelper.RemoveTags(asset.Creator.Name) : ""
                },
                {
                    "asseteditor", asset.Editor != null ? FormatHelper.RemoveTags(asset.Editor.Name) : ""
                }
            };

            // The same non-empty values keyed by field id, for %extendedAssetField{id}%.
            _additionalFieldMacrossesList = new List<AdditionalFieldMacros>();
            _additionalFieldMacrossesList.Add(new AdditionalFieldMacros()
            {
                Macross = "extendedAssetField{[0-9]+}",
                AdditionalFieldValues = extendedAssetFields.ToDictionary(p => p.Id, p => p.value)
            });



            var assetServices = new List<List<string>>();

            // _list is reset here. Each assettaskstr row holds the linked task's priority, status,
            // name, short created date and creator name.
            _list = new Dictionary<string, List<string>>();
            if (asset.TaskAssets.Count != 0)
            {
                assetServices.AddRange(asset.TaskAssets.Select(task => new List<string>
                {
                    task.Task.Priority.Name,
                    task.Task.Status.Name,
                    task.Task.Name,
                    task.Task.Created.ToShortDateString(),
                    task.Task.Creator.Name
                }).ToList());
                _list.Add("assettaskstr", GetRows(assetServices));
            }

            // Runs when the asset appears on either side of any link, and builds two row groups
            // from one combined list.
            if (asset.AssetLinks.Count > 0 || asset.SecondAssetLinks.Count > 0)
            {
                assetServices = new List<List<string>>();

                // Links from AssetLinks are sorted by link type name. The type label comes from
                // AssetLinkType.TypeId: AssetAsset gives the short asset label, AssetDepartment
                // the department label and any other value the user label. The other side is the
                // second asset if one is set, else the user, else the company, whose name is used.
                var l = asset.AssetLinks.Select(link => new
                    {
                        FullName = Regex.Replace(link.FirstAsset.GenerateFullName(), "<[^>]+>", "").Trim(),
                        LinkTypeTypeId = link.AssetLinkType.TypeId == (byte)AssetLinkTypeEnum.AssetAsset ? ResourceHelper.GeneralResource("Asset.TypeAssetShort") : 
                            link.AssetLinkType.TypeId == (byte)AssetLinkTypeEnum.AssetDepartment ? ResourceHelper.GeneralResource("Asset.TypeDepartmentShort") : ResourceHelper.GeneralResource("Asset.TypeUserShort"),
                        LinkTypeName = link.AssetLinkType.Name,
                        SecondObjectTypeName = link.SecondAsset != null
                            ? link.SecondAsset.AssetType.Name
                            : link.SecondUser != null ? ResourceHelper.GeneralResource("Asset.User") : ResourceHelper.GeneralResource("Asset.Department"),
                        SecondObjectName = link.SecondAsset != null
                            ? FormatHelper.RemoveTags(link.SecondAsset.Name)
                            : link.SecondUser != null
                                ? FormatHelper.RemoveTags(link.SecondUser.Name)
                                : FormatHelper.RemoveTags(link.SecondCompany.Name),
                        link.Description
                    }).ToList()
                    .OrderBy(x => x.LinkTypeName).ToList();

                // SecondAssetLinks entries are sorted on their own, by FullName and then by link
                // type name, and appended after the first group, so the combined list keeps two
                // separate orders. FullName always comes from FirstAsset, with markup removed by
                // the tag regex.
                l.AddRange(asset.SecondAssetLinks.Select(link => new
                    {
                        FullName = Regex.Replace(link.FirstAsset.GenerateFullName(), "<[^>]+>", "").Trim(),
                        LinkTypeTypeId = link.AssetLinkType.TypeId == (byte)AssetLinkTypeEnum.AssetAsset ? ResourceHelper.GeneralResource("Asset.TypeAssetShort") : 
                            link.AssetLinkType.TypeId == (byte)AssetLinkTypeEnum.AssetDepartment ? ResourceHelper.GeneralResource("Asset.TypeDepartmentShort") : ResourceHelper.GeneralResource("Asset.TypeUserShort"),
                        LinkTypeName = link.AssetLinkType.Name,
                        SecondObjectTypeName = link.SecondAsset != null
                            ? link.SecondAsset.AssetType.Name
                            : link.SecondUser != null ? ResourceHelper.GeneralResource("Asset.User") : ResourceHelper.GeneralResource("Asset.Department"),
                        SecondObjectName = link.SecondAsset != null
                            ? FormatHelper.RemoveTags(link.SecondAsset.Name)
                            : link.SecondUser != null
                                ? FormatHelper.RemoveTags(link.SecondUser.Name)
                                : FormatHelper.RemoveTags(link.SecondCompany.Name),
                        link.Description
                    }).ToList()
                    .OrderBy(x => x.FullName).ThenBy(x => x.LinkTypeName).ToList());

                // assetlinkstr rows have five columns and no FullName.
                assetServices.AddRange(l.Select(x => new List<string>
                {
                    x.LinkTypeTypeId, x.LinkTypeName, x.SecondObjectTypeName, x.SecondObjectName, x.Description
                }));

                _list.Add("assetlinkstr", GetRows(assetServices));
                // assetlinkfullstr repeats the same rows with FullName as a leading sixth column.
                assetServices = new List<List<string>>();
                assetServices.AddRange(l.Select(x => new List<string>
                {
                    x.FullName, x.LinkTypeTypeId, x.LinkTypeName, x.SecondObjectTypeName, x.SecondObjectName,
                    x.Description
                }));
                _list.Add("assetlinkfullstr", GetRows(assetServices));
            }
        }


        /// <summary>
        /// Builds task macros filtered by the role the user holds on the task's service. A plain
        /// Exception is thrown when the user has no membership on that service. The membership's
        /// role decides which fields, history entries and macro groups are filled.
        /// </summary>
        public void SetTaskMacroses(AlraNixDataContext dc, Task task, string userTimeZoneId, int userId)
        {
            var serviceUser = dc.ServiceUserSimplyViews.FirstOrDefault(su => su.UserId == userId && su.ServiceId == task.ServiceId);
            if (serviceUser == null) throw new Exception("пользователя нет на сервисе");

            var taskTypeMainField = dc.TaskTypeMainFields.FirstOrDefault(x => x.TaskTypeId == task.TypeId && x.MainField == (Byte)TaskMainFieldsEnum.Description && x.TaskTypeId == task.TypeId);
            // A task type with no Description main field leaves the permission null.
            var commentMainFieldPermission = taskTypeMainField?.TaskTypeMainFieldPermissions.FirstOrDefault(c => c.RoleId == serviceUser.RoleId);
            // True only when the role's Description permission row has CanEdit set to true. False,
            // null or a missing row hides history entries that end with [INTERNAL].
            var canViewComment = commentMainFieldPermission != null && commentMainFieldPermission.CanEdit == true;

            // The Status permission gates the expenses table below, and the Executors permission
            // gates the evaluation, IP and reaction or resolution date macros.
            var statusTaskTypeMainField = dc.TaskTypeMainFields.FirstOrDefault(x => x.TaskTypeId == task.TypeId && x.MainField == (Byte)TaskMainFieldsEnum.Status);
            var executorsTaskTypeMainField = dc.TaskTypeMainFields.FirstOrDefault(x => x.TaskTypeId == task.TypeId && x.MainField == (Byte)TaskMainFieldsEnum.Executors);


            // A missing main field or permission row leaves these null, which the later checks
            // treat as no access.
            var statusMainFieldPermission = statusTaskTypeMainField == null ? null : statusTaskTypeMainField.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUser.RoleId);
            var executorsMainFieldPermission = executorsTaskTypeMainField == null ? null : executorsTaskTypeMainField.TaskTypeMainFieldPermissions.FirstOrDefault(x => x.RoleId == serviceUser.RoleId);



            // taskservicestage is always empty. Closed and Created are converted to the user's
            // time zone and printed with the default ToString, and Deadline uses ToDateString.
            // Executors is split on commas and rejoined with ", ", so "A,B" becomes "A, B".
            _macros = new Dictionary<string, string>()
            {
                {
                    "taskid", task.Id.ToString()
                },
                {
                    "taskname", task.Name != null ? task.Name : ""
                },
                {
                    "taskservice", task.Service != null ? task.Service.Name : ""
                },
                {
                    "tasktype", task.TaskType != null ? task.TaskType.Name : ""
                },
                {
                    "taskdescription", task.Description != null ? task.Description : ""
                },
                {
                    "taskstatus", task.Status != null ? task.Status.Name : ""
                },
                {
                    "taskpriority", task.Priority != null ? task.Priority.Name : ""
                },
                {
                    "taskservicestage", ""
                },
                {
                    "taskcategories", task.Categories
                },
                {
                    "taskcreator", task.Creator != null ? task.Creator.Name : ""
                },
                {
                    "creatorcompany", task.Creator != null && task.Creator.Company != null ? task.Creator.Company.FullName : ""
                },
                {
                    "creatorphone", task.Creator != null ? task.Creator.Phone : ""
                },
                {
                    "creatormobile", task.Creator != null ? task.Creator.MobilePhone : ""
                },
                {
                    "creatorposition", task.Creator != null ? task.Creator.Position : ""
                },
                {
                    "taskexecutorsgroup", task.ExecutorGroup != null ? task.ExecutorGroup.Name : ""
                },
                {
                    "taskdateclosed", task.Closed != null
                        ? FormatHelper.ConvertToTimeZone(task.Closed, userTimeZoneId).ToString()
                        : ""
                },
                {
                    "taskdatecreated", task.Created != DateTime.MinValue
                        ? FormatHelper.ConvertToTimeZone(task.Created, userTimeZoneId).ToString()
                        : ""
                },
                {
                    "taskdeadlineplaned", task.Deadline != null
                        ? FormatHelper.ToDateString(
                            FormatHelper.ConvertToTimeZone(task.Deadline.Value, userTimeZoneId))
                        : ""
                },
                {
                    "taskexecutors",
                    !string.IsNullOrEmpty(task.Executors) ?
                        GetList(task.Executors.Split(',').ToList()) : string.Empty
                },
                {
                    "taskobservers", GetList(task.GetObservers(dc).Select(m => m.Name).ToList())
                }
            };

            // Lifetime entries of this task that have a non-empty comment, newest first. The query
            // runs only when FirstOrDefault is called below.
            var lastLifetimeWithComment =
                (from tlt in dc.TaskLifetimes
                    where tlt.TaskId == task.Id && !string.IsNullOrEmpty(tlt.Comments)
                    orderby tlt.Date descending
                    select tlt);

            // A client role gets the newest public comment; any other role gets the newest comment
            // whatever its IsPublic value.
            var lastLifetime = serviceUser.Role.TypeId == (Byte)Enums.RoleType.Client
                ? lastLifetimeWithComment.FirstOrDefault(lt => lt.IsPublic)
                : lastLifetimeWithComment.FirstOrDefault();

            string lastComments = lastLifetime is not null ? lastLifetime.Comments : null;
            if (!string.IsNullOrWhiteSpace(lastComments))
            {
                // Removes the first system message block. For
                // "abc[SYSTEMMESSAGE]x[/SYSTEMMESSAGE]def", start is 3 and the closing tag sits at
                // 19, so end is 19 + 16 = 35 and Remove(3, 32) leaves "abcdef". Later blocks stay.
                int startSystemMessage = lastComments.IndexOf("[SYSTEMMESSAGE]");
                int endSystemMessage = lastComments.IndexOf("[/SYSTEMMESSAGE]") + "[/SYSTEMMESSAGE]".Length;
                if (startSystemMessage > -1 && endSystemMessage > -1)
                {
                    lastComments = lastComments.Remove(startSystemMessage, endSystemMessage - startSystemMessage);
                }
            }

            // A null comment becomes an empty value.
            _macros.Add("taskcomment", lastComments ?? "");

            // Fields of any task type that have a permission row for this role with CanEdit set to
            // true or false. Fields without such a row are left out of both the extended-field map
            // and the dynamic field table.
            var taskFields = dc.TaskTypeFields.Where(x =>
                x.TaskTypeFieldPermissions.Any(y => y.RoleId == serviceUser.RoleId && y.CanEdit != null)).ToList();


            // %extendedTaskField{id}% values come from the task's XML data; select values are
            // resolved to combo box names, and a task without Data gets an empty map.
            _additionalFieldMacrossesList = new List<AdditionalFieldMacros>();
            _additionalFieldMacrossesList.Add(new AdditionalFieldMacros()
            {
                Macross = "extendedTaskField{[0-9]+}",
                AdditionalFieldValues = task.Data != null
                    ? GetTaskAdditionalFieldValues(task.Data.Descendants(), taskFields,
                        TaskTypeComboBox.GetActuals(dc).ToList(), userTimeZoneId)
                    : new Dictionary<int, string>()
            });

            // %extendedCreatorField{id}% covers every user field for the task's creator, empty
            // values included, unlike the user setter, which drops empty values.
            _additionalFieldMacrossesList.Add(new AdditionalFieldMacros()
            {
                Macross = "extendedCreatorField{[0-9]+}",
                AdditionalFieldValues = task.Creator != null
                    ? dc.UserFields.ToList().Select(s => new
                    {
                        s.Id,
                        s.Name,
                        value = User.GetAttribute(task.CreatorId, s, "excel", userTimeZoneId, task.Creator.UserData?.Data,
                            dc.UserFiles.Where(p => p.UserId == task.CreatorId))
                    }).ToDictionary(p => p.Id, p => p.value)
                    : new Dictionary<int, string>()
            });

            // A name/value table of the task's visible dynamic fields. Its name contains "tbl", so
            // the Word path inserts it as a table.
            _macros.Add("taskdynamicfieldstbl",
                task.Data != null
                    ? GenerateDynamicFields(task.Data.Descendants(), taskFields, TaskTypeComboBox.GetActuals(dc).ToList(),
                        userTimeZoneId)
                    : "");

            // These macros exist only when the role may edit the Executors main field. Otherwise
            // no source knows their names, and their placeholders resolve to nothing.
            if (executorsMainFieldPermission != null && executorsMainFieldPermission.CanEdit == true)
            {
                _macros.Add("taskevaluation", task.Evaluation != null ? task.Evaluation.Name : "");
                _macros.Add("taskmassincident", task.MassIncidents
                    ? ResourceHelper.GeneralResource("ExportTemplate.IsMassIncident")
                    : ResourceHelper.GeneralResource("ExportTemplate.NotMassIncident"));
                _macros.Add("taskcreatorip", task.CreatorIP);

                _macros.Add("taskreactiondateplaned", task.ReactionDate != null
                    ? FormatHelper.ToDateString(
                        FormatHelper.ConvertToTimeZone(task.ReactionDate.Value, userTimeZoneId))
                    : "");
                _macros.Add("taskreactiondatefact", task.ReactionDateFact != null
                    ? FormatHelper.ToDateString(
                        FormatHelper.ConvertToTimeZone(task.ReactionDateFact.Value, userTimeZoneId))
                    : "");
                _macros.Add("taskdeadlinefact", task.ResolutionDateFact != null
                    ? FormatHelper.ToDateString(
                        FormatHelper.ConvertToTimeZone(task.ResolutionDateFact.Value, userTimeZoneId))
                    : "");
            }

            // Finds the Assets main field of this task type together with the role's permission
            // row; taskassets is added only when that row has CanEdit true.
            var assetFieldPermissions = dc.TaskTypeMainFields.Where(p => p.TaskTypeId == task.TypeId)
                .Select(s =>
                    new
                    {
                        Field = (TaskMainFieldsEnum)(s.MainField),
                        FiedlRolePermision = s.TaskTypeMainFieldPermissions.FirstOrDefault(c => c.RoleId == serviceUser.Role.Id)
                    }
                ).FirstOrDefault(x => x.Field == TaskMainFieldsEnum.Assets);

            if (assetFieldPermissions?.FiedlRolePermision?.CanEdit == true)
            {
                _macros.Add("taskassets", GetList(task.TaskAssets.Select(m => m.Asset.Name).ToList()));
            }

            // _list is reset, and tasklifetimetr and taskexpensestr are added only when they have
            // rows.
            _list = new Dictionary<string, List<string>>();


            var lifetimeServices = new List<List<string>>();

            // History is ordered by Id so that GenerateTaskLifeTime handles each entry after the
            // one before it.
            var taskHistory = dc.TaskHistories.Where(x => x.TaskId == task.Id).OrderBy(t => t.Id).ToList();

            if (canViewComment)
            {
                if (taskHistory.Count > 0)
                {
                    lifetimeServices.AddRange(GenerateTaskLifeTime(taskHistory, userTimeZoneId, serviceUser.Role.TypeId));
                    _list.Add("tasklifetimetr", GetRows(lifetimeServices));
                }
            }
            else
            {
                // Without the comment permission, entries whose comment ends with [INTERNAL] are
                // dropped; entries with no comment are kept.
                var taskHistoryForClient = taskHistory.Where(x => string.IsNullOrEmpty(x.Comment) || !x.Comment.EndsWith("[INTERNAL]")).ToList();

                if (taskHistoryForClient.Count > 0)
                {
                    lifetimeServices.AddRange(GenerateTaskLifeTime(taskHistoryForClient, userTimeZoneId, serviceUser.Role.TypeId));
                    _list.Add("tasklifetimetr", GetRows(lifetimeServices));
                }
            }




            // Expense rows need the Status edit permission and at least one expense. The cost
            // column is minutes × rate / 60: 90 minutes at rate 1200 gives 1800, formatted N0 with
            // no decimals.
            if (statusMainFieldPermission != null && statusMainFieldPermission.CanEdit == true && task.TaskExpenses.Count > 0)
            {
                lifetimeServices = new List<List<string>>();

                lifetimeServices.AddRange(task.TaskExpenses.Select(ex => new List<string>
                {
                    ex.Date.ToShortDateString(),
                    ex.User.Name,
                    FormatHelper.MinutesToHoursOrHoursMinutes(ex.Minutes),
                    ex.Rate.ToString("N0"),
                    ((decimal)ex.Minutes * ex.Rate / 60).ToString("N0"),
                    ex.Comments
                }).ToList());
                _list.Add("taskexpensestr", GetRows(lifetimeServices));
            }

            // The coordination table is not built here. The delegate runs during replacement with
            // the captured dc and task, so the data context has to stay usable until then.
            _parametricTaskMacrosList = new List<ParametricTaskMacros>();
            _parametricTaskMacrosList.Add(new ParametricTaskMacros
            {
                Macros = "coordinationresult",
                DataContext = dc,
                Task = task,
                Replacer = GetCoordinationList
            });
        }

        /// <summary>
        /// Renders %coordinationresult% or %coordinationresult{id}%, where the digits select a
        /// status id.
        /// </summary>
        private string GetCoordinationList(string macros, AlraNixDataContext dc, Task task)
        {
            var lifetimeServices = new List<List<string>>();
            // Takes the first run of digits in the macro, such as "5" from
            // "coordinationresult{5}", or an empty string when there are none.
            var clistIdString = Regex.Match(macros, "[0-9]+").Value;
            TaskLifetime lastClistLifetime = null;
            // Without digits, the newest lifetime entry that has any coordination list is used;
            // with digits, only entries whose status has that id. Digits too large for an int fail
            // TryParse and leave no entry, which gives an empty table.
            if (String.IsNullOrEmpty(clistIdString))
            {
                lastClistLifetime = (from tlt in dc.TaskLifetimes
                        where tlt.TaskId == task.Id && tlt.CoordinationListId != null
                        orderby tlt.Date descending
                        select tlt)
                    .FirstOrDefault();
            }
            else
            {
                int clistId = 0;
                if (int.TryParse(clistIdString, out clistId))
                {
                    lastClistLifetime = (from tlt in dc.TaskLifetimes
                            where tlt.TaskId == task.Id && tlt.CoordinationListId != null && tlt.Status.Id == clistId
                            orderby tlt.Date descending
                            select tlt)
                        .FirstOrDefault();
                }
            }

            // Rows are a status line, a coordinators heading, one row per coordinator, and a final
            // yes/no line for whether the task is coordinated.
            if (lastClistLifetime != null)
            {
                List<string> tmpList;
                tmpList = new List<string>();
                tmpList.Add(String.Format("{0} - {1}", ResourceHelper.GeneralResource("Task.StatusConcurrent"),
                    lastClistLifetime.Status.Name));
                lifetimeServices.Add(tmpList);

                tmpList = new List<string>();
                tmpList.Add(String.Format("{0}:", ResourceHelper.GeneralResource("Task.Coordinators")));
                lifetimeServices.Add(tmpList);

                foreach (var c in lastClistLifetime.CoordinationList.Coordinators)
                {
                    tmpList = new List<string>();
                    tmpList.Add(c.User.Name);
                    // A null Changed shows "?" instead of yes or no.
                    if (c.Changed != null)
                    {
                        tmpList.Add(c.IsCoordinated
                            ? ResourceHelper.GeneralResource("Common.Yes")
                            : ResourceHelper.GeneralResource("Common.No"));
                    }
                    else
                    {
                        tmpList.Add("?");
                    }

                    tmpList.Add(c.Changed.ToString());
                    lifetimeServices.Add(tmpList);
                }

                // строка о согласовании
                tmpList = new List<string>();
                // The list counts as coordinated when its Closed value is set.
                tmpList.Add(String.Format("{0}: {1}", ResourceHelper.GeneralResource("Task.TaskIsCoordinated"),
                    (lastClistLifetime.CoordinationList.Closed != null
                        ? ResourceHelper.GeneralResource("Common.Yes")
                        : ResourceHelper.GeneralResource("Common.No"))));
                lifetimeServices.Add(tmpList);
            }

            // With no matching entry, this returns a table holding only the grid and no rows.
            return GenerateTable(lifetimeServices);
        }

        /// <summary>
        /// Turns ordered history entries into rows of date, editor and change text. Each entry is
        /// copied into a TaskLifetimeFullView and passed to GetTaskLifeTime with the previous entry
        /// and a first-entry flag. For the first entry, the previous entry is the entry itself.
        /// </summary>
        private static IEnumerable<List<string>> GenerateTaskLifeTime(IEnumerable<TaskHistory> taskHistory, string userTimeZoneId, int userRoleType)
        {
            var lifetimeServices = new List<List<string>>();
            var begin = true;
            TaskHistory prev = new TaskHistory();
            foreach (var t in taskHistory)
            {
                if (begin)
                    prev = t;
                var taskLifeTime = new TaskLifetimeFullView
                {
                    Id = t.Id, Name = t.Name, Executors = t.Executors,
                    ExecutorsGroup = t.ExecutorGroup != null ? t.ExecutorGroup.Name : string.Empty
                };
                taskLifeTime.StatusId = t.StatusId;
                taskLifeTime.StatusIsConcurrence = t.Status != null && t.Status.IsConcurrence;
                // A missing status, service or priority gets an empty Language element rather than
                // null.
                taskLifeTime.NameXml = t.Status != null ? t.Status.NameXml : new XElement("Language");
                taskLifeTime.Participants = t.Participants;
                taskLifeTime.TaskId = t.TaskId;
                taskLifeTime.Description = t.Description;
                taskLifeTime.ServiceId = t.ServiceId;
                taskLifeTime.ServiceNameXml = t.Service != null ? t.Service.NameXml : new XElement("Language");
                taskLifeTime.PriorityId = t.PriorityId;
                taskLifeTime.PriorityNameXml = t.Priority != null ? t.Priority.NameXml : new XElement("Language");
                taskLifeTime.Deadline = t.Deadline == null
                    ? null
                    : FormatHelper.ConvertToTimeZone(t.Deadline, userTimeZoneId);
                taskLifeTime.Files = t.Files;
                // The view model gets Changed converted here, and the row below converts t.Changed
                // again for its date column.
                taskLifeTime.Changed = FormatHelper.ConvertToTimeZone(t.Changed, userTimeZoneId);
                taskLifeTime.Categories = t.Categories;
                taskLifeTime.Comments = t.Comment;
                taskLifeTime.Creator = t.Creator != null ? t.Creator.Name : "";
                taskLifeTime.UserName = t.Editor != null ? t.Editor.Name : "";
                taskLifeTime.UserId = t.EditorId;
                taskLifeTime.Color = t.Status != null ? t.Status.Color : null;
                taskLifeTime.EvaluationId = t.EvaluationId;
                taskLifeTime.EvaluationName = t.EvaluationId != null ? t.Evaluation.Name : "";
                // An entry whose text comes back empty adds no row, but it still becomes prev for
                // the next entry.
                var history = taskLifeTime.GetTaskLifeTime(new StringBuilder(), prev, begin, userRoleType);
                if (history != "")
                {
                    lifetimeServices.Add(new List<string>
                    {
                        FormatHelper.ToDateString(FormatHelper.ConvertToTimeZone(t.Changed, userTimeZoneId)),
                        t.Editor != null ? t.Editor.Name : "",
                        history
                    });
                }

                prev = t;
                begin = false;
            }

            return lifetimeServices;
        }

        /// <summary>
        /// Spreadsheet path. Each shared string item that contains '%' gets one pass per pair of
        /// '%' signs; "%a% and %b%" runs two passes, and each pass takes the first placeholder left
        /// in the text. Table and row macros have no spreadsheet form, so their placeholders are
        /// deleted.
        /// </summary>
        public void ReplaceInnerXml(SharedStringTable sharedStringTable)
        {
            foreach (var item in sharedStringTable.Where(m => m.InnerText.Contains('%')))
            {
                int count = item.InnerText.Count(e => e == '%') / 2;
                for (int i = 0; i < count; i++)
                {
                    var query = GetMacros(item.InnerText);
                    // Stops once no complete pair remains.
                    if (string.IsNullOrEmpty(query))
                        break;

                    if (!query.Contains("tbl") && !query.Contains("tr"))
                    {
                        ReplaceMacros(item, query);
                    }
                    else
                    {
                        // Only the exact "%name%" text in the XML is removed.
                        item.InnerXml = item.InnerXml.Replace("%" + query + "%", string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Word path. Processes the top-level body children whose text contains '%', then removes
        /// empty rows from the tables directly under the body.
        /// </summary>
        public void ReplaceMacroses(Body body)
        {
            // ToList takes a snapshot because parametric tables are inserted as new siblings
            // during replacement; those inserted tables are not scanned.
            var leafs = body.ChildElements.Where(element => element.InnerText.Contains('%')).ToList();
            foreach (OpenXmlElement element in leafs)
            {
                RecursiveSwitch(element);
            }

            // A row macro empties its template row and appends generated rows at the end of the
            // table. Dropping every row with empty text removes that template row, and also
            // removes any row the template left blank. Tables nested deeper are not cleaned here.
            foreach (Table tbl in body.Elements<Table>().ToList())
            {
                foreach (var row in tbl.ChildElements.Where(row => row.LocalName == "tr" && row.InnerText == "").ToList())
                {
                    tbl.RemoveChild(row);
                }
            }
        }

        /// <summary>
        /// Paragraphs are replaced directly. Tables are walked row by row into cell contents, so
        /// nested tables recurse. Any other element kind is skipped.
        /// </summary>
        private void RecursiveSwitch(OpenXmlElement element)
        {
            switch (element.LocalName)
            {
                case "p":
                    Replace(element);
                    break;
                case "tbl":
                    {
                        // Rows are snapshotted with ToList because row macros append rows to this
                        // same table while it is walked; the appended rows are not visited.
                        foreach (var t in element.ChildElements.Where(item => item.InnerText != "").ToList())
                        {
                            // These are the children of each row's children, that is, the
                            // paragraphs and tables inside the cells.
                            foreach (var leaf in t.ChildElements.SelectMany(tc => tc.ChildElements)
                                         .Where(item => item.InnerText.Contains("%")).ToList())
                                RecursiveSwitch(leaf);
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Loops once per pair of '%' in the paragraph text, taking the first placeholder left on
        /// each pass.
        /// </summary>
        private void Replace(OpenXmlElement element)
        {
            int count = element.InnerText.Count(e => e == '%') / 2;
            for (int i = 0; i < count; i++)
            {
                var macros = GetMacros(element.InnerText);
                // A blank name such as %% or % % ends processing of this paragraph.
                if (string.IsNullOrEmpty(macros.Replace(" ", string.Empty)))
                    return;

                if (!macros.Contains("tbl") && !macros.Contains("tr"))
                {
                    ReplaceMacros(element, macros);
                }
                else
                {
                    // For a table or row macro, the first two '%' in the paragraph XML and every
                    // occurrence of the name are deleted before the table or rows are added. This
                    // expects those '%' to be the placeholder's own delimiters.
                    var r = new Regex("%");
                    element.InnerXml = r.Replace(element.InnerXml, string.Empty, 2);
                    element.InnerXml = element.InnerXml.Replace(macros, string.Empty);

                    ReplaceMacrosWordTable(element, macros);
                }
            }
        }

        /// <summary>
        /// Returns the trimmed text between the first two '%'. For "Hello %username% x", the first
        /// '%' is at 6, so start is 7; the next '%' is at 15, and Substring(7, 8) is "username".
        /// With fewer than two '%' it returns an empty string.
        /// </summary>
        private static string GetMacros(string str)
        {
            int firstStart = str.IndexOf('%') + 1;
            int firstEnd = str.IndexOf('%', firstStart);
            return firstStart == -1 || firstEnd == -1 ? "" : str.Substring(firstStart, firstEnd - firstStart).Trim();
        }

        /// <summary>
        /// A tbl macro appends a Table wrapping the stored markup as the last child of the
        /// paragraph, and an unknown name appends an empty Table. A row macro expects the paragraph
        /// to sit in a cell inside a row inside a table. It climbs three levels to that table and
        /// appends each stored row string as a TableRow at its end.
        /// </summary>
        private void ReplaceMacrosWordTable(OpenXmlElement item, string macros)
        {
            if (macros.Contains("tbl"))
            {
                var tbl = new Table { InnerXml = _macros.Keys.Contains(macros) ? _macros[macros] : string.Empty };
                item.AppendChild(tbl);
                return;
            }

            // For a paragraph placed directly in the body, the third parent is null and nothing is
            // added.
            var parent = item.Parent.Parent.Parent;
            if (parent == null)
                return;

            foreach (var rw in (_list.Keys.Contains(macros) ? _list[macros] : new List<string>())
                     .Select(tr => new TableRow(tr)))
            {
                parent.AppendChild(rw);
            }
        }

        /// <summary>
        /// Resolves one placeholder in this order: exact plain macro, then parametric macro by its
        /// name without the {id} part, then extended-field pattern. The value found, or an empty
        /// string, replaces every occurrence of %name% in the element's XML.
        /// </summary>
        private void ReplaceMacros(OpenXmlElement element, string macros)
        {
            // When Word has split the placeholder across several runs, the joined text is missing
            // from the XML, so the runs are merged first.
            string s = $"%{macros}%";
            if (!element.InnerXml.Contains(s))
                MergeMacrosTags(element, s);

            string val = string.Empty;

            // "coordinationresult{5}" becomes "coordinationresult" for the parametric lookup,
            // while the full name still goes to the replacer.
            Regex regexExtended = new Regex("{[0-9]+}");
            var macrosWOID = regexExtended.Replace(macros, "");

            if (_macros.Keys.Contains(macros))
            {
                // HTML encoding escapes characters such as < and & so that the value can be
                // written into the XML.
                val = HttpUtility.HtmlEncode(_macros[macros]);
            }
            else if (string.IsNullOrEmpty(val) && _parametricTaskMacrosList != null && _parametricTaskMacrosList.Count > 0 && _parametricTaskMacrosList.Any(m => m.Macros == macrosWOID))
            {
                var currentParametricTaskMacros = _parametricTaskMacrosList.First(m => m.Macros == macrosWOID);
                if (currentParametricTaskMacros.Replacer != null)
                {
                    // The parametric result is already table XML, so unlike the other branches it
                    // is not HTML encoded. In a paragraph it is placed as a table after it.
                    val = currentParametricTaskMacros.Replacer(macros, currentParametricTaskMacros.DataContext, currentParametricTaskMacros.Task);
                    // Wrapping val in a new Table and taking its first child Table turns the
                    // markup into an element. If the markup holds no table, nothing is inserted
                    // and val goes into the XML as it is.
                    var parametricTbl = new Table { InnerXml = val }.GetFirstChild<Table>();
                    if (element.LocalName == "p" && parametricTbl != null)
                    {
                        // The clone is inserted after the paragraph, and the placeholder is then
                        // replaced with nothing.
                        element.InsertAfterSelf(parametricTbl.CloneNode(true));
                        val = string.Empty;
                    }
                }
            }
            else if (string.IsNullOrEmpty(val) && _additionalFieldMacrossesList != null && _additionalFieldMacrossesList.Count > 0)
            {
                // The pattern lookup runs only when some entry has at least one value; otherwise
                // val stays empty and the placeholder is removed.
                if (_additionalFieldMacrossesList.Any(x => x.AdditionalFieldValues != null && x.AdditionalFieldValues.Count > 0))
                    val = HttpUtility.HtmlEncode(this.ReplaceAdditionalField(macros));
            }

            // A null value removes the placeholder just as an empty one does.
            element.InnerXml = element.InnerXml.Replace(s, val);
        }

        /// <summary>
        /// Moves a placeholder split over consecutive text runs into the run that holds its end.
        /// Take "%username%" in the runs "Dear %user", "na" and "me% hi". The first run ends with
        /// the prefix "%user" and becomes "Dear ". The middle run does not start with "name%", so
        /// its two characters are cut from the remainder, leaving "me%", and it is emptied. The
        /// last run starts with "me%", which becomes "%username%", giving "%username% hi".
        /// </summary>
        private void MergeMacrosTags(OpenXmlElement element, string macros)
        {
            // Leaves come in document order and those with empty text are skipped; the cast
            // expects each remaining leaf to be a Text element.
            var leafTextElements = GetAllLeafs(element).Where(e => e.InnerText != string.Empty).Select(e => e as Text)
                .ToList();
            for (int i = 0; i < leafTextElements.Count; i++)
            {
                // Only the first '%' in each run is tried, and only when all the text after it is
                // a prefix of the placeholder.
                int start = leafTextElements[i].Text.IndexOf(macros[0]);
                if (start != -1)
                {
                    string text_now = leafTextElements[i].Text.Substring(start);
                    if (macros.StartsWith(text_now))
                    {
                        string text_next = macros.Substring(text_now.Length);
                        var r = new Regex(Regex.Escape(text_now));
                        leafTextElements[i].Text = r.Replace(leafTextElements[i].Text, string.Empty, 1);
                        for (int j = i + 1; j < leafTextElements.Count; j++)
                        {
                            if (leafTextElements[j].Text.StartsWith(text_next))
                            {
                                r = new Regex(Regex.Escape(text_next));
                                leafTextElements[j].Text = r.Replace(leafTextElements[j].Text, macros, 1);
                                return;
                            }
                            else
                            {
                                text_next = text_next.Substring(leafTextElements[j].Text.Length);
                                leafTextElements[j].Text = string.Empty;
                            }
                        }

                        // If the runs end before the remainder is found, the emptied runs stay
                        // empty and the placeholder is not rebuilt.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first. An element with children contributes only the leaves below it, in document
        /// order, and an element without children is its own leaf.
        /// </summary>
        private IEnumerable<OpenXmlElement> GetAllLeafs(OpenXmlElement element)
        {
            var leafs = new List<OpenXmlElement>();
            foreach (var child in element.ChildElements)
            {
                leafs.AddRange(GetAllLeafs(child));
            }

            if (leafs.Count == 0)
            {
                leafs.Add(element);
            }

            return leafs;
        }

        /// <summary>
        /// For "extendedTaskField{12}", the pattern extendedTaskField{[0-9]+} matches
        /// case-insensitively; its braces are literal in .NET regex. The digits in the match give
        /// id 12, which is returned if that entry's map has it. Otherwise later entries are tried,
        /// and the result is an empty string.
        /// </summary>
        private string ReplaceAdditionalField(string macros)
        {
            foreach (var additionalField in _additionalFieldMacrossesList)
            {
                Regex regex = new Regex(additionalField.Macross, RegexOptions.IgnoreCase);
                if (regex.IsMatch(macros))
                {
                    string findMacros = regex.Matches(macros)[0].Value;
                    Regex regexid = new Regex("[0-9]+", RegexOptions.IgnoreCase);
                    if (regexid.IsMatch(findMacros))
                    {
                        int fieldId = 0;
                        if (int.TryParse(regexid.Matches(findMacros)[0].Value.Replace(" ", ""), out fieldId) &&
                            additionalField.AdditionalFieldValues.ContainsKey(fieldId))
                        {
                            return additionalField.AdditionalFieldValues[fieldId];
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps each non-empty XML element's id attribute to its text, then adds file names keyed
        /// by field id from the asset's files or the user's files, chosen by isAsset. A duplicate
        /// id, within the XML or between the XML and the files, throws.
        /// </summary>
        private static Dictionary<int, string> GetUserOrAssetAdditionalFieldValues(AlraNixDataContext dc, int entityId, IEnumerable<XElement> xElement,
            bool isAsset = false)
        {
            var additionalFieldValues = new Dictionary<int, string>();
            if (xElement != null)
            {
                additionalFieldValues = xElement.Where(element => element.Value != "").
                    Select(element => new { element, fieldid = Convert.ToInt32(element.Attribute("id").Value) }).
                    Select(a => new { a.fieldid, ElementName = a.element.Value })
                    .ToDictionary(x => x.fieldid, x => x.ElementName);
            }

            if (isAsset)
            {
                foreach (var assetFile in dc.AssetFiles.Where(x => x.AssetId == entityId))
                {
                    additionalFieldValues.Add(assetFile.FieldId, assetFile.Name);
                }
            }
            else
            {
                foreach (var userFile in dc.UserFiles.Where(x => x.UserId == entityId))
                {
                    additionalFieldValues.Add(userFile.FieldId, userFile.Name);
                }
            }
            return additionalFieldValues;
        }

        /// <summary>
        /// Builds a two-column name/value table of task XML elements that have an id attribute, a
        /// non-empty value and a matching field in taskFields. Dates that parse are converted to
        /// the user's time zone. A select value that parses as an int shows the matching combo box
        /// name and is dropped when no item matches, while a non-numeric select value appears raw.
        /// Bool values stay raw here, unlike in GetTaskAdditionalFieldValues.
        /// </summary>
        private static string GenerateDynamicFields(IEnumerable<XElement> xElement, List<TaskTypeField> taskFields, List<TaskTypeComboBox> taskComboFields, string userTimeZoneId)
        {
            var lifetimeServices = new List<List<string>>();

            foreach (var element in xElement.Where(el=> !string.IsNullOrEmpty(el.Value)))
            {
                if (element.Attribute("id") != null)
                {
                    int id = Convert.ToInt32(element.Attribute("id").Value);
                    var taskField = taskFields.FirstOrDefault(f => f.Id == id);
                    if (taskField != null)
                    {
                        if (taskField.FieldType != FieldType.Select)
                        {
                            if (taskField.FieldType == FieldType.Date && DateTime.TryParse(element.Value, out var time))
                            {
                                lifetimeServices.Add(new List<string> { taskField.Name, FormatHelper.ConvertToTimeZone(time, userTimeZoneId).ToString() });
                            }
                            else
                            {
                                lifetimeServices.Add(new List<string> { taskField.Name, element.Value });
                            }
                        }
                        else
                        {
                            if (int.TryParse(element.Value, out int val))
                            {
                                var comboBoxItem = taskComboFields.FirstOrDefault(model => model.Id == val);
                                if (comboBoxItem != null)
                                {
                                    lifetimeServices.Add(new List<string> { taskField.Name, comboBoxItem.Name });
                                }
                            }
                            else
                            {
                                lifetimeServices.Add(new List<string> { taskField.Name, element.Value });
                            }
                        }
                    }
                }
            }

            return GenerateTable(lifetimeServices);
        }

        /// <summary>
        /// Resolves values the same way as GenerateDynamicFields but keys them by field id. The
        /// first element with a given id wins, and later duplicates are ignored.
        /// </summary>
        private static Dictionary<int, string> GetTaskAdditionalFieldValues(IEnumerable<XElement> xElement, List<TaskTypeField> taskFields, List<TaskTypeComboBox> taskComboFields, string userTimeZoneId)
        {
            var additionalFieldValues = new Dictionary<int, string>();
            foreach (var element in xElement.Where(el => !string.IsNullOrEmpty(el.Value)))
            {
                if (element.Attribute("id") != null)
                {
                    int id = Convert.ToInt32(element.Attribute("id").Value);
                    if (!additionalFieldValues.ContainsKey(id))
                    {
                        var taskField = taskFields.FirstOrDefault(f => f.Id == id);
                        if (taskField != null)
                        {
                            if (taskField.FieldType != FieldType.Select)
                            {
                                if (taskField.FieldType == FieldType.Bool)
                                {
                                    // Only the exact text "True" becomes the localized true label;
                                    // "False" and any other value pass through unchanged.
                                    additionalFieldValues.Add(id, !string.IsNullOrEmpty(element.Value) && element.Value == "True" ? ResourceHelper.GeneralResource("Common.True") : element.Value);
                                }
                                else
                                {
                                    if (taskField.FieldType == FieldType.Date && DateTime.TryParse(element.Value, out var time))
                                    {
                                        additionalFieldValues.Add(id, FormatHelper.ConvertToTimeZone(time, userTimeZoneId).ToString());
                                    }
                                    else
                                    {
                                        additionalFieldValues.Add(id, element.Value);
                                    }
                                }
                                
                            }
                            else
                            {
                                if (int.TryParse(element.Value, out int val))
                                {
                                    var comboBoxItem = taskComboFields.FirstOrDefault(model => model.Id == val);
                                    if (comboBoxItem != null)
                                    {
                                        additionalFieldValues.Add(id, comboBoxItem.Name);
                                    }
                                }
                                else
                                {
                                    additionalFieldValues.Add(id, element.Value);
                                }
                            }
                        }
                    }
                }
            }
            return additionalFieldValues;
        }

        /// <summary>
        /// Joins items with ", ": ["A","B"] builds "A, B, ", and cutting the last two characters
        /// gives "A, B". No items give an empty string.
        /// </summary>
        private static string GetList(IEnumerable<string> data)
        {
            string result = data.Aggregate("",
                (current, item) => current + item + ", ");
            if (result.Length > 0)
                result = result.Substring(0, result.Length - 2);
            return result;
        }

        /// <summary>
        /// Renders each row as a standalone w:tr string. Every row declares the w namespace because
        /// each string is later parsed on its own by the TableRow constructor.
        /// </summary>
        private static List<string> GetRows(IEnumerable<List<string>> data)
        {
            var result = new List<string>();
            foreach (var row in data)
            {
                string tr =
                    "<w:tr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">";

                foreach (var tc in row)
                {
                    if (tc != null)
                    {
                        // A '|' inside a cell value splits it into several paragraphs in the same
                        // cell, so "a|b" gives two paragraphs. Split always returns at least one
                        // item, so a non-null value always takes this branch.
                        string[] ptc = tc.Split('|');
                        if (ptc.Count() != 0)
                        {
                            tr += "<w:tc>";
                            tr = ptc.Aggregate(tr, (current, item) =>
                                current + "<w:p><w:r><w:t>" + HttpUtility.HtmlEncode(item) + "</w:t></w:r></w:p>");
                            tr += "</w:tc>";
                            continue;
                        }
                    }

                    // Reached only for a null cell, which becomes an empty text run.
                    tr += "<w:tc><w:p><w:r><w:t>" + HttpUtility.HtmlEncode(tc) + "</w:t></w:r></w:p></w:tc>";
                }

                tr += "</w:tr>";
                result.Add(tr);
            }

            return result;
        }

        /// <summary>
        /// Builds table markup with a fixed two-column grid and one HTML-encoded cell per list
        /// item. Rows may have any number of cells, and an empty input gives a table with no rows.
        /// </summary>
        private static string GenerateTable(IEnumerable<List<string>> data)
        {
            var table = new StringBuilder("<w:tbl >");
            table.Append("<w:tblGrid><w:gridCol w:w=\"4785\" /><w:gridCol w:w=\"4786\" /></w:tblGrid>");
            foreach (var row in data)
            {
                table.Append("<w:tr>");
                foreach (string column in row)
                {
                    table.Append("<w:tc><w:p><w:r><w:t>" + HttpUtility.HtmlEncode(column) + "</w:t></w:r></w:p></w:tc>");
                }

                table.Append("</w:tr>");
            }

            table.Append("</w:tbl>");
            return table.ToString();
        }
    }
}
