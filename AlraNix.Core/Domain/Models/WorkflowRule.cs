/*
 * Matches work items to workflows through weighted rules and keeps those rules unique. Each rule
 * links a workflow to sets of services, task types, asset types and categories. The settings row
 * under SettingKey chooses which of these four dimensions count, by whether its value contains
 * each dimension's name. Lookups filter rows of the rule view, where a null dimension matches
 * anything, and rank them by Weight, then by view priority. GetListRules expands each rule into
 * five-element key tuples that CheckUnique compares against other rules. SetRelations renders a
 * rule's relations as HTML links for table display.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Net;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Entity for one routing rule; its four relation collections say which requests lead to
    /// Workflow, and an empty collection renders as "any".
    /// </summary>
    [Table("WorkflowRule")]
    public class WorkflowRule : EntityBase, IEntity
    {
        /// <summary>
        /// Key of the settings row whose Value names the active dimensions; checks are substring
        /// tests, so a value such as "Service,Category" enables exactly those two.
        /// </summary>
        public const string SettingKey = "WorkflowDefinitionRule";

        #region Property

        [Key]
        public int Id { get; set; }

        public bool IsDefault { get; set; }

        public int WorkflowId { get; set; }

        /// <summary>
        /// Primary sort key in every lookup; higher weights win before view priority is considered.
        /// </summary>
        public int Weight { get; set; }

         /// <summary>
        /// Типы заявок
        /// </summary>        
        [InverseProperty("WorkflowRule")]
        public virtual ICollection<WorkflowRuleTaskType> WorkflowRuleTaskTypes
        {
            get;
            set;
        }
        /// <summary>
        /// Типы активов
        /// </summary>        
        [InverseProperty("WorkflowRule")]
        public virtual ICollection<WorkflowRuleAssetType> WorkflowRuleAssetTypes
        {
            get;
            set;
        }
        /// <summary>
        /// Категории
        /// </summary>        
        [InverseProperty("WorkflowRule")]
        public virtual ICollection<WorkflowRuleCategory> WorkflowRuleCategories
        {
            get;
            set;
        }
        /// <summary>
        /// Сервисы
        /// </summary>        
        [InverseProperty("WorkflowRule")]
        public virtual ICollection<WorkflowRuleService> WorkflowRuleServices
        {
            get;
            set;
        }        

        /// <summary>
        /// Конфигурация
        /// </summary>
        [ForeignKey("WorkflowId")]
        public virtual Workflow Workflow { get; set; }

        #endregion	

        #region Public methods

        /// <summary>
        /// New rule with a weight of 5 and empty relation sets, courtesy of the constructor.
        /// </summary>
        public static WorkflowRule GetDefault()
        {
            return new WorkflowRule
            {
                Weight = 5
            };
        }

        /// <summary>
        /// Fills only those listed columns that exist in the row's table: with a single link to the
        /// workflow when isMany is false, else with the joined links of that relation.
        /// </summary>
        public void SetRelations(AlraNixDataContext dc, DataRow dr, string[] listRelations, bool isMany)
        {
            DataTable dt = dr.Table;

            // Id is substituted now, while the appended {0} stays a placeholder for the later
            // string.Format calls to fill with an encoded name.
            string link = $"<a class=\"openlink\" href=\"workflowrule.ivp/view/{Id}\">" + "{0}</a>";
            foreach (string relation in listRelations.Where(relation => dt.Columns.Contains(relation)))
            {
                // The single-link branch reads Workflow.Name, so the Workflow navigation must be
                // loaded.
                dr[relation] = !isMany ? string.Format(link, WebUtility.HtmlEncode(Workflow.Name)) : GetLinksToEntity(link, relation);
            }
        }

        /// <summary>
        /// Maps a column name to its relation set; a name other than the four handled cases yields
        /// an empty string.
        /// </summary>
        private string GetLinksToEntity(string link, string relation)
        {
            string result = "";

            switch (relation)
            {
                case "Service":
                    // ToDictionary throws if a set holds two entries with the same id; each
                    // entry's navigation object must be loaded for its name.
                    GenerateLinks(WorkflowRuleServices.ToDictionary(item => item.ServiceId, item => item.Service.Name), link, out result);
                    break;
                case "TaskType":
                    GenerateLinks(WorkflowRuleTaskTypes.ToDictionary(item => item.TaskTypeId, 
                                  item => item.TaskType.Name), link, out result);
                    break;
                case "AssetType":
                    GenerateLinks(WorkflowRuleAssetTypes.ToDictionary(item => item.AssetTypeId,
                                  item => item.AssetType.Name), link, out result);
                    break;
                case "Category":
                    GenerateLinks(WorkflowRuleCategories.ToDictionary(item => item.CategoryId,
                                  item => item.Category.Name), link, out result);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Joins one link per entry with ", ", each showing the encoded name but pointing to this
        /// rule's view page; the dictionary key only keeps names distinct by id.
        /// </summary>
        private static void GenerateLinks(Dictionary<int, string> dictionary, string link, out string result)
        {
            result = string.Empty;
            
            if(dictionary.Count != 0)
            {
                foreach(var item in dictionary)
                {
                    // The length test runs before each append, so the text may pass 200 characters
                    // by one link before " ..." ends it; with links of 150 characters, two links
                    // are kept and the third becomes " ...".
                    if (result.Length > 200)
                    {
                        result += " ...";
                        return;
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        result += ", ";
                    }

                    result += string.Format(link, WebUtility.HtmlEncode(item.Value));
                }
            }
            else
            {
                // An empty relation set means the rule does not restrict this dimension, shown as
                // one link with the localized "any" text.
                result = string.Format(link, ResourceHelper.GeneralResource("WorkflowRule.Any"));
            }
        }

        /// <summary>
        /// Throws on the first key tuple of this rule that equals, element by element, a tuple in
        /// listCurrentRules; the message names the clashing service, task type, asset type and
        /// category.
        /// </summary>
        public void CheckUnique(AlraNixDataContext dc, IEnumerable<int[]> listCurrentRules, Settings currentSetting)
        {
            // Tuples from this rule carry 0 in slot 0, so they match only tuples built the same
            // way, with isGetWorkflow false.
            foreach (int[] rule in GetListRules(this, false, currentSetting).Where(item => listCurrentRules.Any(rule => rule.SequenceEqual(item))))
            {
                throw new Exception(string.Format(ResourceHelper.GeneralResource("WorkflowRule.UniqueKey"),
                    GenerateValue(rule, dc)));
            }
        }

        /// <summary>
        /// Flattens the key tuples of all given rules into one materialized list.
        /// </summary>
        public static IEnumerable<int[]> GetListRules(IEnumerable<WorkflowRule> entities, bool isGetWorkflow, Settings current)
        {
             return entities.SelectMany(item => GetListRules(item, isGetWorkflow, current)).ToList();        
        }

        /// <summary>
        /// Top three ranked rules; a rule can appear more than once when several view rows point to
        /// it.
        /// </summary>
        public static IEnumerable<WorkflowRule> GetFirstThreeWorkflowList(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId)
        {
            return GetWorkflowRules(dc, serviceId, taskTypeId, assetTypesId, categoriesId).Take(3).ToList();
        }      

        public static IEnumerable<WorkflowRule> CheckRule(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId)
        {
            // ToList runs the query first, so deduplication by WorkflowRuleComparer and the cut to
            // three happen in memory, keeping ranked order.
            return GetWorkflowRules(dc, serviceId, taskTypeId, assetTypesId, categoriesId).ToList().Distinct(new WorkflowRuleComparer()).Take(3);
        }

        public static IEnumerable<Workflow> GetWorkflows(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId)
        {
            // Workflows of the matching rules in ranked order, each repeated workflow dropped.
            return GetWorkflowRules(dc, serviceId, taskTypeId, assetTypesId, categoriesId).Select(m => m.Workflow).Distinct();
        }

        public static IEnumerable<Workflow> GetWorkflowsWithAssetIds(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetId, int[] categoriesId)
        {
            // Converts asset ids to their asset type ids, since rules match on types; empty or
            // null input matches only rules without an asset type filter.
            int[] assetTypesId = assetId == null || assetId.Length == 0
                ? new int[] { }
                : dc.Assets.Where(a => assetId.Contains(a.Id)).Select(a=>a.TypeId).ToArray();

            return GetWorkflows(dc, serviceId, taskTypeId, assetTypesId, categoriesId);
        }

        public static int GetWorkflowIdWithСurrentSetting(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId, string currentSetting, List<WorkflowRuleView> listView)
        {
            // First throws when no rule matches the given values.
            return GetWorkflowRulesWithСurrentSetting(dc, serviceId, taskTypeId, assetTypesId, categoriesId, currentSetting, listView).First().WorkflowId;
        }

        public static IEnumerable<WorkflowRule> GetWorkflowRules(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId)
        {
            // Reads the active dimensions from the stored setting; a null setting disables all
            // filters, so every view row matches.
            string currentSetting = dc.GetSettingByKey(WorkflowRule.SettingKey);
            return GetWorkflowRulesWithСurrentSetting(dc, serviceId, taskTypeId, assetTypesId, categoriesId, currentSetting, null);
        }

        public static IEnumerable<WorkflowRule> GetWorkflowRules(AlraNixDataContext dc, int serviceId)
        {
            // Passing "Service" as the setting enables only the service filter; the zero task type
            // and one-zero arrays serve only as priority inputs.
            return GetWorkflowRulesWithСurrentSetting(dc, serviceId, default, new int[1], new int[1], "Service", null);
        }

        public void DeleteRule(AlraNixDataContext dc, int relationCount)
        {
            // Anything but exactly one relation leaves the rule in place.
            if (relationCount != 1)
            {
                return;
            }

            // Relation rows are removed before the rule itself; both are only staged on the
            // context, and nothing is saved here.
            DeleteRelations(dc);
            dc.WorkflowRules.Remove(this);
        }

        private void DeleteRelations(AlraNixDataContext dc)
        {
            dc.WorkflowRuleServices.RemoveRange(WorkflowRuleServices);            
            dc.WorkflowRuleTaskTypes.RemoveRange(WorkflowRuleTaskTypes);
            dc.WorkflowRuleAssetTypes.RemoveRange(WorkflowRuleAssetTypes);
            dc.WorkflowRuleCategories.RemoveRange(WorkflowRuleCategories);
        }

        /// <summary>
        /// Получить маршрут для указанной заявки
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="task"></param>
        /// <param name="listView">Список типа WorkflowRuleView. Если указан, работа в памяти, иначе в базе.</param>
        /// <returns></returns>
        public static Workflow GetWorkflowFromTask(AlraNixDataContext dc, Task task, List<WorkflowRuleView> listView)
        {
            // SingleOrDefault throws if two settings rows share the key; a missing row disables
            // all filters.
            Settings currentSetting = dc.Settings.SingleOrDefault(m => m.Key == SettingKey);

            return GetWorkflowFromTaskWithСurrentSetting(dc, task, currentSetting, listView);
        }

        /// <summary>
        /// Works like GetWorkflowRulesWithСurrentSetting but takes filter values from the task: its
        /// service, type, asset types and categories.
        /// </summary>
        public static Workflow GetWorkflowFromTaskWithСurrentSetting(AlraNixDataContext dc, Task task, Settings currentSetting, List<WorkflowRuleView> listView)
        {
            // не работаем на прямую с БД
            var wrv = listView != null ? listView.AsQueryable() : dc.WorkflowRuleViews;
            int serviceId = task.ServiceId;
            int taskTypeId = task.TypeId;
            int[] assetTypesId = new int[] { };
            int[] categoriesId = new int[] { };

            if (currentSetting != null)
            {
                if (currentSetting.Value.Contains("Service"))
                {
                    wrv = wrv.Where(wr => wr.ServiceId == null || wr.ServiceId == serviceId);
                }
                if (currentSetting.Value.Contains("TaskType"))
                {
                    wrv = wrv.Where(wr => wr.TaskTypeId == null || wr.TaskTypeId == taskTypeId);
                }
                if (currentSetting.Value.Contains("AssetType"))
                {
                    // Asset types and categories are read from the task only when their dimension
                    // is active; otherwise the empty arrays go to SetPriority.
                    assetTypesId = task.TaskAssets.Select(x => x.Asset.TypeId).Distinct().ToArray();
                    wrv = wrv.Where(wr => wr.AssetTypeId == null || assetTypesId.Contains((int)wr.AssetTypeId));
                }
                if (currentSetting.Value.Contains("Category"))
                {
                    categoriesId = task.TaskCategories.Select(x => x.CategoryId).ToArray();
                    wrv = wrv.Where(wr => wr.CategoryId == null || categoriesId.Contains((int)wr.CategoryId));
                }
            }

            // Runs the filtered query, or the in-memory filter when listView was given, before the
            // priorities are set on each row.
            List<WorkflowRuleView> list = wrv.ToList();

            foreach (var item in list)
            {
                item.SetPriority(serviceId, taskTypeId, assetTypesId);
            }

            // Ranks rows by weight, then priority; for two rows of weight 5 with priorities 2 and
            // 1, the priority-2 row comes first.
            list = list.OrderByDescending(n => n.Weight).ThenByDescending(n => n.Priority).ToList();
            var ids = list.Select(wrv => wrv.WorkflowRuleId);
            // The database returns rules in no set order, so the next step rebuilds the ranked
            // order from ids.
            var workflowRules = dc.WorkflowRules.Where(wr => ids.Contains(wr.Id)).ToList();

            // A rule with several view rows appears once per row here.
            workflowRules = ids.Select(id => workflowRules.FirstOrDefault(wr => wr.Id == id)).ToList();

            // Returns the workflow of the best-ranked rule; First throws when nothing matched.
            return workflowRules.Distinct().Select(m => m.Workflow).First();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shared lookup: filters view rows per active dimension, where a null column acts as a
        /// wildcard, then ranks and loads the rules in that order.
        /// </summary>
        private static IEnumerable<WorkflowRule> GetWorkflowRulesWithСurrentSetting(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId, string currentSetting, List<WorkflowRuleView> listView)
        {
            // не работаем на прямую с БД
            var wrv = listView != null ? listView.AsQueryable() : dc.WorkflowRuleViews;

            if (currentSetting != null)
            {
                if (currentSetting.Contains("Service"))
                {
                    wrv = wrv.Where(wr => wr.ServiceId == null || wr.ServiceId == serviceId);
                }
                if (currentSetting.Contains("TaskType"))
                {
                    wrv = wrv.Where(wr => wr.TaskTypeId == null || wr.TaskTypeId == taskTypeId);
                }
                if (currentSetting.Contains("AssetType"))
                {
                    // A row with an asset type passes only if that type is among assetTypesId; an
                    // empty array leaves only wildcard rows.
                    wrv = wrv.Where(wr => wr.AssetTypeId == null || assetTypesId.Contains((int)wr.AssetTypeId));
                }
                if (currentSetting.Contains("Category"))
                {
                    wrv = wrv.Where(wr => wr.CategoryId == null || categoriesId.Contains((int)wr.CategoryId));
                }
            }

            // Materializing is needed because SetPriority changes the loaded row objects.
            List<WorkflowRuleView> list = wrv.ToList();

            foreach (var item in list)
            {
                item.SetPriority(serviceId, taskTypeId, assetTypesId);
            }

            list = list.OrderByDescending(n => n.Weight).ThenByDescending(n => n.Priority).ToList();
            var ids = list.Select(wrv => wrv.WorkflowRuleId);
            var workflowRules = dc.WorkflowRules.Where(wr => ids.Contains(wr.Id)).ToList();

            // Reorders the loaded rules to follow the ranked ids, repeats included.
            workflowRules = ids.Select(id => workflowRules.FirstOrDefault(wr => wr.Id == id)).ToList();

            return workflowRules;
        }

        /// <summary>
        /// Builds key tuples {ruleId or 0, service, taskType, assetType, category}, where 0 means
        /// unrestricted; services always seed the list, other dimensions only if the setting names
        /// them.
        /// </summary>
        private  static IEnumerable<int[]> GetListRules(WorkflowRule entity, bool isGetWorkflow, Settings current)
        {
            int id = 0;

            if (isGetWorkflow)
            {
                id = entity.Id;
            }

            // Seeds one tuple per service; with no services the list is empty and the next active
            // dimension seeds it instead.
            List<int[]> result = (entity.WorkflowRuleServices.ToList().Select(item => new[] {id, item.ServiceId, 0, 0, 0})).ToList();

            int pos;

            if (current.Value.Contains("TaskType"))
            {
                pos = 2;

                // Expands existing tuples across this dimension's ids: services {1,2} with task
                // types {7,8} give {0,1,7,0,0}, {0,2,7,0,0}, {0,1,8,0,0} and {0,2,8,0,0}.
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(pos, result, entity.WorkflowRuleTaskTypes.Select(m => m.TaskTypeId).ToList()));

                }
                else
                {
                    result = entity.WorkflowRuleTaskTypes.ToList().Select(item => new[] { id, 0, item.TaskTypeId, 0, 0 }).ToList();
                }
            }

            if (current.Value.Contains("AssetType"))
            {
                pos = 3;
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(pos, result, entity.WorkflowRuleAssetTypes.Select(m => m.AssetTypeId).ToList()));
                }
                else
                {
                    result = entity.WorkflowRuleAssetTypes.ToList().Select(item => new[] { id, 0, 0, item.AssetTypeId, 0 }).ToList();
                }
            }

            if (current.Value.Contains("Category"))
            {
                pos = 4;
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(pos, result, entity.WorkflowRuleCategories.Select(m => m.CategoryId).ToList()));
                }
                else
                {
                    result = entity.WorkflowRuleCategories.ToList().Select(item => new[] { id, 0, 0, 0, item.CategoryId }).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the first id into slot pos of each existing tuple in place and returns copies for
        /// every further id; an empty listId leaves the tuples unchanged and returns nothing.
        /// </summary>
        private static IEnumerable<int[]> GetNewItems(int pos, IEnumerable<int[]> result, List<int> listId)
        {
            var newItems = new List<int[]>();

            foreach (var item in result)
            {
                bool isFirstId = true;
                foreach (int id in listId)
                {
                    if (isFirstId)
                    {
                        // Changes the caller's tuple directly, so result already holds the first
                        // combination when the copies are appended.
                        item[pos] = id;
                    }
                    else
                    {
                        // Copies every slot but pos, which gets the current id.
                        var newItem = new int[item.Length];
                        for (int i = 0; i < item.Length; i++)
                        {
                            if (i != pos)
                            {
                                newItem[i] = item[i];
                            }
                            else
                            {
                                newItem[i] = id;
                            }
                        }
                        newItems.Add(newItem);
                    }
                    isFirstId = false;
                }
            }

            return newItems;
        }

        /// <summary>
        /// Builds the clash text from names found for each slot; a slot with no matching row adds
        /// nothing.
        /// </summary>
        private static string GenerateValue(IList<int> item, AlraNixDataContext dc)
        {
            var result = "";
            var service = dc.Services.SingleOrDefault(m => m.Id == item[1]);

            if (null != service)
            {
                result += service.Name;
            }

            var taskType = dc.TaskTypes.SingleOrDefault(m => m.Id == item[2]);

            if (null != taskType)
            {
                // The " |" separator comes before each later name even when no service name was
                // added.
                result += " |" + taskType.Name;
            }

            var assetType = dc.AssetTypes.SingleOrDefault(m => m.Id == item[3]);

            if (null != assetType)
            {
                result += " |" + assetType.Name;
            }

            var category = dc.Categories.SingleOrDefault(m => m.Id == item[4]);

            if (null != category)
            {
                result += " |" + category.Name;
            }

            return result;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Empty sets let new rules be expanded, rendered and deleted without null checks.
        /// </summary>
        public WorkflowRule()
        {
            WorkflowRuleTaskTypes = new HashSet<WorkflowRuleTaskType>();
            WorkflowRuleAssetTypes = new HashSet<WorkflowRuleAssetType>();
            WorkflowRuleCategories = new HashSet<WorkflowRuleCategory>();
            WorkflowRuleServices = new HashSet<WorkflowRuleService>();
        }

        #endregion
    }
}
