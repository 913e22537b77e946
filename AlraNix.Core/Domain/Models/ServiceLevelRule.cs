using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace AlraNix.Domain.Models
{
	[Table("ServiceLevelRule")]
	public class ServiceLevelRule : EntityBase, IEntity
	{
        /// <summary>
        /// Key passed to dc.GetSettingByKey. The returned string is tested with substring checks
        /// for "Service", "TaskType", "AssetType", "Category", "User" and "Company" to decide which
        /// dimensions filter rule matching, so any setting text that contains one of those words
        /// switches that dimension on.
        /// </summary>
        public const string SettingKey = "ServiceLevelDefinitionRule";

        /// <summary>
        /// Starts every relation collection as an empty HashSet, so AddNewRelation and
        /// ChangeRelation can add join entities to a rule built in code before the context has
        /// loaded anything.
        /// </summary>
        public ServiceLevelRule()
        {
            ServiceLevelRuleUsers = new HashSet<ServiceLevelRuleUser>();
            ServiceLevelRuleAssetTypes = new HashSet<ServiceLevelRuleAssetType>();
            ServiceLevelRuleCategories = new HashSet<ServiceLevelRuleCategory>();
            ServiceLevelRuleCompanies = new HashSet<ServiceLevelRuleCompany>();
            ServiceLevelRuleServices = new HashSet<ServiceLevelRuleService>();
            ServiceLevelRuleTaskTypes = new HashSet<ServiceLevelRuleTaskType>();
        }

        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Null means the rule assigns no service level. In that case the lookup methods return a
        /// ServiceLevel placeholder with Id 0 and a localized "no" name instead of null.
        /// </summary>
        public int? ServiceLevelId { get; set; }

        /// <summary>
        /// Primary sort key when several rules match: the higher Weight wins, and Priority only
        /// breaks ties between equal weights.
        /// </summary>
        public int Weight { get; set; }

        [InverseProperty("ServiceLevelRule")]
        public virtual ICollection<ServiceLevelRuleUser> ServiceLevelRuleUsers { get; set; }

        [InverseProperty("ServiceLevelRule")]
        public virtual ICollection<ServiceLevelRuleAssetType> ServiceLevelRuleAssetTypes { get; set; }

        [InverseProperty("ServiceLevelRule")]
        public virtual ICollection<ServiceLevelRuleCategory> ServiceLevelRuleCategories { get; set; }

        [InverseProperty("ServiceLevelRule")]
        public virtual ICollection<ServiceLevelRuleCompany> ServiceLevelRuleCompanies { get; set; }

        [InverseProperty("ServiceLevelRule")]
        public virtual ICollection<ServiceLevelRuleService> ServiceLevelRuleServices { get; set; }

        [InverseProperty("ServiceLevelRule")]
        public virtual ICollection<ServiceLevelRuleTaskType> ServiceLevelRuleTaskTypes { get; set; }

        [ForeignKey("ServiceLevelId")]
        public virtual ServiceLevel ServiceLevel { get; set; }

        /// <summary>
        /// New rules start with Weight 5 and have no relations or service level.
        /// </summary>
        public static ServiceLevelRule GetDefault()
        {
            return new ServiceLevelRule { Weight = 5 };
        }

        /// <summary>
        /// Формирование ссылок на связанные компоненты
        /// </summary>
        /// <param name="listRelations">Список связей компонента</param>
        /// <param name="isMany">Указатель что связь 1:M(если да, то выводится список всех связанных объектов, иначе 1:1)</param>
        /// <param name="isExcel">Для Excel: текст без ссылки</param>
        public void SetRelationsLink(AlraNixDataContext dc, DataRow dr, string[] listRelations, bool isMany, bool isExcel)
        {
            DataTable dt = dr.Table;
            // In Excel mode the format is a bare {0}. Otherwise the text is wrapped in an anchor
            // whose href carries this rule's Id, so Id must already be assigned for the link to
            // point at the stored rule.
            string formatLink = isExcel ? "{0}" : "<a class=\"openlink\" href=\"servicelevelrule.ivp/view/" + Id + "\">" + "{0}</a>";

            // Only relation names that exist as columns of the row's table are written; any other
            // names in listRelations are skipped silently.
            foreach (var relation in listRelations.Where(relation => dt.Columns.Contains(relation)))
            {
                // For a one-to-one column, the cell gets the service level name, or the
                // "Common.No" resource when ServiceLevel is null, HTML-encoded and formatted. A
                // one-to-many column gets the joined names from GetListEntities. Every column of
                // the row uses the same link format.
                dr[relation] = !isMany ? string.Format(formatLink, WebUtility.HtmlEncode(ServiceLevel != null ? ServiceLevel.Name : ResourceHelper.GeneralResource("Common.No"))) : GetListEntities(formatLink, relation);
            }
        }

        /// <summary>
        /// Определяем какие связи есть у компонента
        /// </summary>
        /// <param name="link">Ссылка компонента</param>
        /// <param name="relation">Тип связи</param>
        private string GetListEntities(string link, string relation)
        {
            IEnumerable<string> listEntity = null;
            // The relation key must match one of the six case labels exactly. Any other key leaves
            // listEntity null and yields an empty string without a link. Each case reads the Name
            // of the related entity through the join entity, so those navigation properties must
            // be loaded.
            switch (relation)
            {
                case "Service":
                    listEntity = ServiceLevelRuleServices.Select(i => i.Service.Name);
                    break;
                case "TaskType":
                    listEntity = ServiceLevelRuleTaskTypes.Select(i => i.TaskType.Name);
                    break;
                case "AssetType":
                    listEntity = ServiceLevelRuleAssetTypes.Select(i => i.AssetType.Name);
                    break;
                case "Category":
                    listEntity = ServiceLevelRuleCategories.Select(i => i.Category.Name);
                    break;
                case "User":
                    listEntity = ServiceLevelRuleUsers.Select(i => i.User.Name);
                    break;
                case "Company":
                    listEntity = ServiceLevelRuleCompanies.Select(i => i.Company.Name);
                    break;
            }
            return listEntity == null ? String.Empty : GenerateList(listEntity.ToList(), link);
        }

        /// <summary>
        /// Формирует строковое представление для списка
        /// </summary>
        /// <param name="listEntity">Список сущностей</param>
        /// <param name="link">Ссылка объекта</param>
        private static string GenerateList(IReadOnlyCollection<string> listEntity, string link)
        {
            var result = String.Empty;

            // A rule with no entries for the requested relation renders as the
            // "ServiceLevelRule.Any" resource rather than as an empty cell.
            if (listEntity.Count == 0)
            {
                result = ResourceHelper.GeneralResource("ServiceLevelRule.Any");
            }
            else
            {
                foreach (var attr in listEntity)
                {
                    // Length is checked before each name is appended, so the text can go past 100
                    // characters by one whole name before it is cut. Example: after names
                    // totalling 95 characters, a 20-character name is still added (95 + 2 for the
                    // separator + 20 = 117), and the next pass appends " ..." and stops.
                    if (result.Length > 100)
                    {
                        result += " ...";
                        break;
                    }
                    // A separator is added only once result is non-empty, so the text never starts
                    // with a comma.
                    if (!String.IsNullOrEmpty(result))
                    {
                        result += ", ";
                    }
                    result += attr;
                }
            }
            // The whole joined text, including the ellipsis or the Any resource, is HTML-encoded
            // once and then placed into the link format.
            result = string.Format(link, WebUtility.HtmlEncode(result));
            return result;
        }

        #region Получения уровня обслуживания

        /// <summary>
        /// Turns the asset ids into asset type ids and looks up the creator's company, using 0 when
        /// the user is not found. It then returns the first distinct service level from the ranked
        /// rule list, or null when no rule matches. A null or empty assetids array skips the asset
        /// query and passes an empty type array.
        /// </summary>
        public static ServiceLevel GetServiceLevelWithParams(AlraNixDataContext dc, int serviceId, int creatorId, 
            int tasktypeId, int[] assetids, int[] categoryids)
        {
            int[] assetTypes = assetids == null || assetids.Length == 0 ? new int[0] : dc.Assets.Where(a => assetids.Contains(a.Id)).Select(at => at.TypeId).ToArray();

            var user = dc.Users.FirstOrDefault(u => u.Id == creatorId);
            int companyId = user != null ? user.CompanyId : 0;
            var serviceLevels = GetServiceLevels(dc, serviceId, tasktypeId, assetTypes, categoryids, creatorId, companyId);

            // The database work is already done inside GetServiceLevelRules. ToArray and First
            // each evaluate the in-memory Select and Distinct over that list.
            if (serviceLevels == null || serviceLevels.ToArray().Count() == 0)
            {
                return null;
            }

            return serviceLevels.First();
        }

        /// <summary>
        /// Async variant. It takes companyId from the caller instead of looking up the creator,
        /// loads the setting itself, and delegates to GetServiceLevel, which ranks inside a single
        /// database query rather than loading every matching row.
        /// </summary>
        public static async Task<ServiceLevel> GetServiceLevelWithParams(AlraNixDataContext dc, int serviceId, int creatorId, 
            int companyId, int tasktypeId, int[] assetids, int[] categoryids)
        {
            int[] assetTypes = assetids == null || assetids.Length == 0 ? new int[0] : await dc.Assets.Where(a =>
                assetids.Contains(a.Id)).Select(at => at.TypeId).ToArrayAsync();

            var currentSetting = dc.GetSettingByKey(SettingKey);

            return await GetServiceLevel(dc, serviceId, tasktypeId, assetTypes, categoryids, creatorId, companyId, 
                currentSetting);
        }

        /// <summary>
        /// Uses the setting string supplied by the caller. Unlike the overload above, assetids goes
        /// straight into the query, so it must not be null. A chosen rule without a service level
        /// maps to a placeholder named by the "Task.No" resource rather than "Common.No".
        /// </summary>
        public static ServiceLevel GetServiceLevelWithСurrentSetting(AlraNixDataContext dc, int serviceId, int creatorId,
            int tasktypeId, int[] assetids, int[] categoryids, string current)
        {
            int[] assetTypes = dc.Assets.Where(a => assetids.Contains(a.Id)).Select(at => at.TypeId).ToArray();
            var user = dc.Users.FirstOrDefault(u => u.Id == creatorId);
            int companyId = user != null ? user.CompanyId : 0;
            var serviceLevelRules = GetServiceLevelRules(dc, serviceId, tasktypeId, assetTypes, categoryids, creatorId, companyId, current);

            if (serviceLevelRules == null || serviceLevelRules.ToArray().Count() == 0)
            {
                return null;
            }

            return serviceLevelRules.Select(m => !m.ServiceLevelId.HasValue ? new ServiceLevel { Id = 0, Name = ResourceHelper.GeneralResource("Task.No") } : m.ServiceLevel).First();
        }

	    /// <summary>
	    /// Wraps the single asset type and category ids into one-element arrays and keeps the first
	    /// three rules in ranked order. If the ranked list holds the same rule more than once, the
	    /// repeats count toward the three.
	    /// </summary>
	    public static IEnumerable<ServiceLevelRule> GetFirstThreeServiceLevelList(AlraNixDataContext dc, int serviceId, int taskTypeId, int assetTypesId, int categoriesId, int userId, int companyId)
	    {
	        return GetServiceLevelRules(dc, serviceId, taskTypeId, new[] { assetTypesId }, new[] { categoriesId }, userId, companyId).Take(3).ToList();
	    }

		/// <summary>
		/// Runs the same query, but the list is first materialized and de-duplicated with
		/// ServiceLevelRuleComparer. Take(3) therefore keeps the first three rules that are
		/// distinct under that comparer, still in ranked order.
		/// </summary>
		public static IEnumerable<ServiceLevelRule> CheckRule(AlraNixDataContext dc, int serviceId, int taskTypeId, int assetTypesId, int categoriesId, int userId, int companyId)
		{
			return GetServiceLevelRules(dc, serviceId, taskTypeId, new[] { assetTypesId }, new[] { categoriesId }, userId, companyId).ToList().Distinct(new ServiceLevelRuleComparer()).Take(3);
		}

        public static IEnumerable<ServiceLevel> GetServiceLevels(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, int[] categoriesId, int userId, int companyId)
        {
            // Maps each ranked rule to its ServiceLevel, or to an Id 0 "Common.No" placeholder
            // when ServiceLevelId is null. Distinct then keeps the first occurrence of each value,
            // so the top-ranked level stays first.
            return GetServiceLevelRules(dc, serviceId, taskTypeId, assetTypesId, categoriesId, userId, companyId).Select(m => !m.ServiceLevelId.HasValue ? new ServiceLevel { Id = 0, Name = ResourceHelper.GeneralResource("Common.No") } : m.ServiceLevel).Distinct();
        }

        public static IEnumerable<ServiceLevel> GetServiceLevelsAtAssetIds(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetId, int[] categoriesId, int userId, int companyId)
        {
            // Converts asset ids into asset type ids through the Assets table before ranking;
            // assetId must not be null.
            int[] assetTypesId = dc.Assets.Where(a => assetId.Contains(a.Id)).Select(at => at.TypeId).ToArray();
            return GetServiceLevels(dc, serviceId, taskTypeId, assetTypesId, categoriesId, userId, companyId);
        }

        public static List<ServiceLevelRule> GetServiceLevelRulesWithSetting(AlraNixDataContext dc, int serviceId, string setting)
        {
            // Ranks rules for one service using the given setting. Task type, user and company are
            // passed as 0, and the asset type and category arrays each hold a single 0. With those
            // dimensions enabled, only rules whose column is null or equals 0 pass.
            return GetServiceLevelRules(dc, serviceId, 0, new int[1], new int[1], 0, 0, setting);
        }

        public static IEnumerable<ServiceLevel> GetServiceLevelsWithSetting(AlraNixDataContext dc, int serviceId, string setting)
        {
            // Unlike GetServiceLevels, this picks the placeholder by testing the loaded
            // ServiceLevel navigation for null rather than ServiceLevelId.
            return GetServiceLevelRules(dc, serviceId, 0, new int[1], new int[1], 0, 0, setting).Select(m => m.ServiceLevel == null ? new ServiceLevel { Id = 0, Name = ResourceHelper.GeneralResource("Common.No") } : m.ServiceLevel).Distinct();
        }

		public static List<ServiceLevelRule> GetServiceLevelRules(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, IEnumerable<int> categoriesId, int userId, int companyId)
		{
			// Loads the current setting under SettingKey and delegates to the private overload. A
			// null setting disables every filter, so all rule rows are ranked.
			var currentSetting = dc.GetSettingByKey(SettingKey);
			return GetServiceLevelRules(dc, serviceId, taskTypeId, assetTypesId, categoriesId, userId, companyId, currentSetting);
		}

        /// <summary>
        /// Applies the same dimension filters as the private GetServiceLevelRules, then ranks the
        /// rows and picks the top rule inside one query. Returns null when no row passes the
        /// filters, and the Id 0 "Common.No" placeholder when the chosen rule has no ServiceLevel.
        /// </summary>
        private static async Task<ServiceLevel> GetServiceLevel(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, IEnumerable<int> categoriesId, int userId, int companyId, string currentSetting)
        {
            IQueryable<ServiceLevelRuleView> serviceLevelRuleView = dc.ServiceLevelRuleViews.AsQueryable();
            // A null setting skips all filters. For each enabled dimension, a row passes when its
            // column is null, which acts as a wildcard, or when it equals the requested value.
            if (currentSetting != null)
            {
                if (currentSetting.Contains("Service"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.ServiceId == null ||
                        wr.ServiceId == serviceId);
                }

                if (currentSetting.Contains("TaskType"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.TaskTypeId == null ||
                        wr.TaskTypeId == taskTypeId);
                }

                if (currentSetting.Contains("AssetType"))
                {
                    // The int cast only runs for a non-null AssetTypeId because of the
                    // short-circuit. The array Contains is translated into an IN test over the
                    // requested type ids.
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.AssetTypeId == null || assetTypesId.Contains((int)wr.AssetTypeId));
                }

                if (currentSetting.Contains("Category"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.CategoryId == null || categoriesId.Contains((int)wr.CategoryId));
                }

                if (currentSetting.Contains("User"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.UserId == null || wr.UserId == userId);
                }

                if (currentSetting.Contains("Company"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.CompanyId == null || wr.CompanyId == companyId);
                }
            }

            // Priority is computed in the query from the first matching field in this order:
            // service 6, user 5, company 4, task type 3, otherwise 1. Asset type and category
            // never raise it, and a null column never counts as a match. Example: two rows with
            // Weight 5, one matching the service (6) and one matching only the company (4); the
            // service row's rule is chosen. Rows equal on both keys have no further ordering.
            int? id = await serviceLevelRuleView
                .Select(s => new
                {
                    s.Weight,
                    s.ServiceLevelRuleId,
                    Priority = s.ServiceId == serviceId ? 6
                        : s.UserId == userId ? 5
                        : s.CompanyId == companyId ? 4
                        : s.TaskTypeId == taskTypeId ? 3
                        : 1
                })
                .OrderByDescending(n => n.Weight)
                .ThenByDescending(n => n.Priority)
                .Select(wrv => (int?)wrv.ServiceLevelRuleId)
                .FirstOrDefaultAsync();

            if (!id.HasValue)
            {
                return null;
            }

            // Loads the chosen rule's ServiceLevel by id. A rule with no level and a level that is
            // not found both give the placeholder.
            var serviceLevel = await dc.ServiceLevelRules.Where(s => s.Id == id).Select(s => s.ServiceLevel).FirstOrDefaultAsync();

            return serviceLevel ?? new ServiceLevel { Id = 0, Name = ResourceHelper.GeneralResource("Common.No") };
        }

        /// <summary>
        /// Filters view rows as above, materializes them, and calls SetPriority on each row. It
        /// then sorts by Weight and Priority and loads the matching rules untracked, with their
        /// service level, its priorities and the service relations. The returned list follows the
        /// ranked id order.
        /// </summary>
        private static List<ServiceLevelRule> GetServiceLevelRules(AlraNixDataContext dc, int serviceId, int taskTypeId, int[] assetTypesId, IEnumerable<int> categoriesId, int userId, int companyId, string currentSetting)
        {
            IQueryable<ServiceLevelRuleView> serviceLevelRuleView = dc.ServiceLevelRuleViews.AsQueryable();
            if (currentSetting != null)
            {
                if (currentSetting.Contains("Service"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.ServiceId == null || wr.ServiceId == serviceId);
                }

                if (currentSetting.Contains("TaskType"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.TaskTypeId == null || wr.TaskTypeId == taskTypeId);
                }

                if (currentSetting.Contains("AssetType"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.AssetTypeId == null || assetTypesId.Contains((int)wr.AssetTypeId));
                }

                if (currentSetting.Contains("Category"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.CategoryId == null || categoriesId.Contains((int)wr.CategoryId));
                }

                if (currentSetting.Contains("User"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.UserId == null || wr.UserId == userId);
                }

                if (currentSetting.Contains("Company"))
                {
                    serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.CompanyId == null || wr.CompanyId == companyId);
                }
            }

            var result = serviceLevelRuleView.ToList();
            foreach (var t in result)
            {
                t.SetPriority(serviceId, userId, companyId, taskTypeId, assetTypesId);
            }

            result = result.OrderByDescending(n => n.Weight).ThenByDescending(n => n.Priority).ToList();

            // ids keeps one entry per view row, so a rule that appears in several rows also
            // appears several times in the returned list.
            var ids = result.Select(wrv => wrv.ServiceLevelRuleId).ToList();

            // AsNoTracking means dc does not track the returned rules, so changes made to them are
            // not saved through this context. InRange limits the Id to the ranked ids.
            var serviceLevelRule = dc.ServiceLevelRules.AsNoTracking()
                .Include(s => s.ServiceLevel)
                .Include(s => s.ServiceLevel.ServiceLevelPriorities)
                .Include(s => s.ServiceLevelRuleServices)
                .InRange(wr => wr.Id, 2000, ids).ToList();
            // The loaded rules come back in database order, and this line restores the ranked
            // order. First throws if an id from the view has no matching rule.
            serviceLevelRule = ids.Select(id => serviceLevelRule.First(wr => wr.Id == id)).ToList();

            return serviceLevelRule;
        }

		public static ServiceLevel GetServiceLevelRulesFromTask(AlraNixDataContext dc, Task task)
		{
			// Loads the current setting and ranks rules for the given task.
			var currentSetting = dc.GetSettingByKey(SettingKey);
			return GetServiceLevelRulesFromTask(dc, task, currentSetting);
		}

		public static ServiceLevel GetServiceLevelRulesFromTask(AlraNixDataContext dc, Task task, string currentSettingValue)
		{
			// Takes the filter values from the task itself: service, type and creator, plus the
			// asset types from TaskAssets and the creator's company, but only when those
			// dimensions are enabled. The navigations read here must be available on the passed
			// task.
			IQueryable<ServiceLevelRuleView> serviceLevelRuleView = dc.ServiceLevelRuleViews.AsQueryable();

			int serviceId = task.ServiceId;
			int taskTypeId = task.TypeId;
			int companyId = 0;
			// companyId and assetTypesId stay 0 and empty unless the Company or AssetType
			// dimension is enabled, and SetPriority receives them as they are.
			int[] assetTypesId = new int[0];

			if (currentSettingValue != null)
			{
				if (currentSettingValue.Contains("Service"))
				{
					serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.ServiceId == null || wr.ServiceId == task.ServiceId);
				}

				if (currentSettingValue.Contains("TaskType"))
				{
					serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.TaskTypeId == null || wr.TaskTypeId == taskTypeId);
				}

				if (currentSettingValue.Contains("AssetType"))
				{
					// Duplicate asset types across the task's assets are removed before filtering.
					assetTypesId = task.TaskAssets.Select(m => m.Asset.TypeId).Distinct().ToArray();
					serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.AssetTypeId == null || assetTypesId.Contains((int)wr.AssetTypeId));
				}

				if (currentSettingValue.Contains("Category"))
				{
					var categoriesId = task.TaskCategories.Select(m => m.CategoryId).ToArray();
					serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.CategoryId == null || categoriesId.Contains((int)wr.CategoryId));
				}

				if (currentSettingValue.Contains("User"))
				{
					serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.UserId == null || wr.UserId == task.CreatorId);
				}

				if (currentSettingValue.Contains("Company"))
				{
					// A task whose Creator is null uses company 0, which matches only rules with
					// no company or with company 0.
					companyId = task.Creator == null ? 0 : task.Creator.CompanyId;
					serviceLevelRuleView = serviceLevelRuleView.Where(wr => wr.CompanyId == null || wr.CompanyId == companyId);
				}
			}

			var result = serviceLevelRuleView.ToList();
			foreach (var t in result)
			{
				t.SetPriority(serviceId, task.CreatorId, companyId, taskTypeId, assetTypesId);
			}

			// Uses the same Weight-then-Priority order as GetServiceLevelRules.
			var ids = result.OrderByDescending(n => n.Weight).ThenByDescending(n => n.Priority).Select(wrv => wrv.ServiceLevelRuleId).ToArray();

			// Loads the rules tracked by dc, then reorders them to the ranked id order. An empty
			// ids array gives an empty list and a null result.
			var serviceLevelRule = dc.ServiceLevelRules.Where(wr => ids.Contains(wr.Id)).ToList();
			serviceLevelRule = ids.Select(id => serviceLevelRule.FirstOrDefault(wr => wr.Id == id)).ToList();

			if (serviceLevelRule.Count == 0)
			{
				return null;
			}

			// The top-ranked rule decides the result: its ServiceLevel, or a "Task.No" placeholder
			// with Id 0 when it has no ServiceLevelId.
			return serviceLevelRule.Select(m => !m.ServiceLevelId.HasValue 
				? new ServiceLevel { Id = 0, Name = ResourceHelper.GeneralResource("Task.No") } 
				: m.ServiceLevel)
				.First();
		}

		#endregion

        /// <summary>
        /// Проверяем есть ли в правиле, которое проверяется сейчас, такие же записи,
        /// что и в текущих, не нарушая возможности выбора уровня обслуживания.
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="listCurrentRules">Список текущих правил</param>
        /// <param name="currentSetting">Текущая настойка</param>
        public void CheckUnique(AlraNixDataContext dc, IEnumerable<int[]> listCurrentRules, Settings currentSetting)
        {
            // Builds this rule's arrays with slot 0 set to 0 and throws if any of them equals,
            // element by element, an array in listCurrentRules. Those arrays must use the same
            // seven-slot layout and setting to match. The exception message is the
            // "ServiceLevelRule.UniqueKey" resource.
            if (GetListRules(this, false, currentSetting).Any(item => listCurrentRules.Any(rule => rule.SequenceEqual(item))))
            {
                throw new Exception(ResourceHelper.GeneralResource("ServiceLevelRule.UniqueKey"));
            }
        }

        /// <summary>
        /// Получение массивов, для сравнения правила на уникальность
        /// </summary>
        /// <param name="entities">Правила</param>
        /// <param name="isGetServiceLevel">Параметр, отвечающий за то, сравнивать ли уровни обслуживания</param>
        /// <param name="currentSetting">Текущая настойка</param>
        public static IEnumerable<int[]> GetListRules(IEnumerable<ServiceLevelRule> entities, bool isGetServiceLevel, Settings currentSetting)
        {
            // Flattens the arrays of every rule into one list, evaluated immediately.
            return entities.SelectMany(item => GetListRules(item, isGetServiceLevel, currentSetting)).ToList();
        }

        /// <summary>
        /// Удаляет правило из бд со всеми отношениями
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="relationCount">количество связей, которые обрабатывает данное правило(если 1, то удаляем все записи, если 0, то только убираем связи у правила)</param>
        public void DeleteRule(AlraNixDataContext dc, int relationCount)
        {
            // Any relationCount other than 1 returns without changing anything.
            if (relationCount != 1)
                return;

            // Join rows are marked for deletion before the rule itself. Nothing is saved here, so
            // the caller must save dc.
            DeleteRelations(dc);
            dc.ServiceLevelRules.Remove(this);
        }

        /// <summary>
        /// Удаление всех связей
        /// </summary>
        private void DeleteRelations(AlraNixDataContext dc)
        {
            dc.ServiceLevelRuleServices.RemoveRange(ServiceLevelRuleServices);
            dc.ServiceLevelRuleTaskTypes.RemoveRange(ServiceLevelRuleTaskTypes);
            dc.ServiceLevelRuleAssetTypes.RemoveRange(ServiceLevelRuleAssetTypes);
            dc.ServiceLevelRuleCategories.RemoveRange(ServiceLevelRuleCategories);
            dc.ServiceLevelRuleCompanies.RemoveRange(ServiceLevelRuleCompanies);
            dc.ServiceLevelRuleUsers.RemoveRange(ServiceLevelRuleUsers);
        }

        /// <summary>
        ///  Получение массива, для сравнения правила на уникальность
        /// </summary>
        /// <param name="entity">Текущее правило</param>
        /// <param name="isGetServiceLevel">Параметр, отвечающий за то, сравнивать ли уровни обслуживания</param>
        /// <param name="currentSetting">Текущая настойка</param>
        private static IEnumerable<int[]> GetListRules(ServiceLevelRule entity, bool isGetServiceLevel, Settings currentSetting)
        {
            // Each array has seven slots. Slot 0 holds entity.Id when isGetServiceLevel is true
            // and 0 otherwise. The remaining slots hold the service, task type, asset type,
            // category, user and company ids, with 0 meaning no value.
            int serviceLevelId = 0;
            if (isGetServiceLevel)
            {
                serviceLevelId = entity.Id;
            }

            // Services seed the list with one array per related service and are included whatever
            // the setting says. The other dimensions are added only when their name appears in
            // currentSetting.Value, which must not be null.
            List<int[]> result = entity.ServiceLevelRuleServices.ToList().Select(item => new[]
            {
                serviceLevelId, item.ServiceId, 0, 0, 0, 0, 0
            }).ToList();

            int position;
            if (currentSetting.Value.Contains("TaskType"))
            {
                position = 2;
                // With existing arrays, each task type is combined with each of them through
                // GetNewItems, giving a cross product; with none, one array per task type is
                // started. Example: services 10 and 11 with task types 1 and 2 give
                // [0,10,1,0,0,0,0] and [0,11,1,...] plus copies [0,10,2,...] and [0,11,2,...],
                // four arrays. A rule with no task types leaves slot 2 at 0.
                if (result.Count != 0)
                {
                    // GetNewItems builds and returns its whole list before AddRange runs, so
                    // result is not resized while it is being enumerated.
                    result.AddRange(GetNewItems(position, result, entity.ServiceLevelRuleTaskTypes.Select(m => m.TaskTypeId).ToList()));
                }
                else
                {
                    result =
                        entity.ServiceLevelRuleTaskTypes.ToList().Select(item => new[]
                        {
                            serviceLevelId, 0, item.TaskTypeId, 0, 0, 0, 0
                        }).ToList();
                }
            }

            // Asset types, categories, users and companies follow the same pattern at slots 3, 4,
            // 5 and 6, each multiplying the arrays built so far.
            if (currentSetting.Value.Contains("AssetType"))
            {
                position = 3;
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(position, result, entity.ServiceLevelRuleAssetTypes.Select(m => m.AssetTypeId).ToList()));
                } 
                else
                {
                    result =
                        entity.ServiceLevelRuleAssetTypes.ToList().Select(item => new[]
                        {
                            serviceLevelId, 0, 0, item.AssetTypeId, 0, 0, 0
                        }).ToList();
                }
            }
            if (currentSetting.Value.Contains("Category"))
            {
                position = 4;
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(position, result, entity.ServiceLevelRuleCategories.Select(m => m.CategoryId).ToList()));
                } 
                else
                {
                    result =
                        entity.ServiceLevelRuleCategories.ToList().Select(item => new[]
                        {
                            serviceLevelId, 0, 0, 0, item.CategoryId, 0, 0
                        }).ToList();
                }
            }
            if (currentSetting.Value.Contains("User"))
            {
                position = 5;
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(position, result, entity.ServiceLevelRuleUsers.Select(m => m.UserId).ToList()));
                }
                else
                {
                    result =
                        entity.ServiceLevelRuleUsers.ToList().Select(item => new[]
                        {
                            serviceLevelId, 0, 0, 0, 0, item.UserId, 0
                        }).ToList();
                }
            }
            if (currentSetting.Value.Contains("Company"))
            {
                position = 6;
                if (result.Count != 0)
                {
                    result.AddRange(GetNewItems(position, result, entity.ServiceLevelRuleCompanies.Select(m => m.CompanyId).ToList()));
                } 
                else
                {
                    result =
                        entity.ServiceLevelRuleCompanies.ToList().Select(item => new[]
                        {
                            serviceLevelId, 0, 0, 0, 0, 0, item.CompanyId
                        }).ToList();
                } 
            }

            return result;
        }

        /// <summary>
        /// Формирование экстра массивов для сравнения списков таких же связей. 
        /// (например, если у нас связи есть с типом заявки и с типом компонента, 
        /// а у текущего правила есть только с типом компонента, то сравнения не будет. 
        /// Данный метод формирует вспомогательные массивы, для последующего сравнения со всеми массивами).
        /// </summary>
        /// <param name="pos">Позиция</param>
        /// <param name="result">Результирующий массив</param>
        /// <param name="listId">Список идентификаторов</param>
        private static IEnumerable<int[]> GetNewItems(int pos, IEnumerable<int[]> result, List<int> listId)
        {
            // Changes the arrays in result in place and returns only the extra copies. For each
            // array, the first id is written into pos directly, and each further id gets a copy of
            // the array with pos replaced. Example: [0,10,0,0,0,0,0], pos 2 and ids [1,2,3] turn
            // the array into [0,10,1,...] and return [0,10,2,...] and [0,10,3,...]. An empty
            // listId changes nothing and returns an empty list.
            var resultList = new List<int[]>();
            foreach (var item in result)
            {
                bool first = true;
                foreach (int id in listId)
                {
                    if (first)
                    {
                        item[pos] = id;
                    }
                    else
                    {
                        // The copy is taken after the first id was written into item, so slot pos
                        // is set explicitly to the current id.
                        int[] ts = new int[item.Length];
                        for (int j = 0; j < item.Length; j++)
                        {
                            if (j != pos)
                            {
                                ts[j] = item[j];
                            }
                            else
                            {
                                ts[j] = id;
                            }
                        }
                        resultList.Add(ts);
                    }
                    first = false;
                }
            }
            return resultList;
        }

        /// <summary>
        /// Удаляет связи, что не выбраны в правиле
        /// </summary>
        public void RemoveRelations(AlraNixDataContext dc)
        {
            // Marks every current join entity of all six kinds for deletion through dc. The rule
            // itself stays, and saving is left to the caller.
            dc.ServiceLevelRuleServices.RemoveRange(ServiceLevelRuleServices);
            dc.ServiceLevelRuleTaskTypes.RemoveRange(ServiceLevelRuleTaskTypes);
            dc.ServiceLevelRuleAssetTypes.RemoveRange(ServiceLevelRuleAssetTypes);
            dc.ServiceLevelRuleCategories.RemoveRange(ServiceLevelRuleCategories);
            dc.ServiceLevelRuleUsers.RemoveRange(ServiceLevelRuleUsers);
            dc.ServiceLevelRuleCompanies.RemoveRange(ServiceLevelRuleCompanies);
        }

        /// <summary>
        /// Добавление новый связей, что указаны в правиле
        /// </summary>
        public void AddNewRelation(int[] listServiceId, int[] listTaskTypeId, int[] listAssetTypeId, int[] listCategoryId, int[] listUserId, int[] listCompanyId)
        {
            // Each array element, duplicates included, becomes one new join entity holding only
            // its foreign id. The entity is linked to this rule by being added to the rule's
            // collection. None of the arrays may be null.
            ServiceLevelRuleServices.AddRange(listServiceId.Select(item => new ServiceLevelRuleService { ServiceId = item }));
            ServiceLevelRuleTaskTypes.AddRange(listTaskTypeId.Select(item => new ServiceLevelRuleTaskType { TaskTypeId = item }));
            ServiceLevelRuleAssetTypes.AddRange(listAssetTypeId.Select(item => new ServiceLevelRuleAssetType { AssetTypeId = item }));
            ServiceLevelRuleCategories.AddRange(listCategoryId.Select(item => new ServiceLevelRuleCategory { CategoryId = item }));
            ServiceLevelRuleUsers.AddRange(listUserId.Select(item => new ServiceLevelRuleUser { UserId = item }));
            ServiceLevelRuleCompanies.AddRange(listCompanyId.Select(item => new ServiceLevelRuleCompany { CompanyId = item }));
        }

        /// <summary>
        /// Проверяет, что вновь выбранные значения соответствуют ранее указанным
        /// </summary>
        public void ChangeRelation(AlraNixDataContext dc, int[] listServiceId, int[] listTaskTypeId, int[] listAssetTypeId, int[] listCategoryId, int[] listUserId, int[] listCompanyId)
        {
            // Each of the six blocks works the same way. Join entities whose id is missing from
            // the new list are removed from both the collection and dc, then ids not yet present
            // get new join entities. ToList copies the matches first, so the collection can be
            // changed inside the loop. Example: existing services 1 and 2 with listServiceId [2,3]
            // remove 1, keep 2 and add 3.
            foreach (var item in ServiceLevelRuleServices.Where(t => !listServiceId.Any(m => m == t.ServiceId)).ToList())
            {
                ServiceLevelRuleServices.Remove(item);
                dc.ServiceLevelRuleServices.Remove(item);//иначе после .Remove не триггерит то, что отношение признано many-to-many
            }
            ServiceLevelRuleServices.AddRange(listServiceId.Where(t => ServiceLevelRuleServices.All(at => at.ServiceId != t)).Select(m => new ServiceLevelRuleService { ServiceId = m }));

            foreach (var item in ServiceLevelRuleTaskTypes.Where(t => !listTaskTypeId.Any(m => m == t.TaskTypeId)).ToList())
            {
                ServiceLevelRuleTaskTypes.Remove(item);
                dc.ServiceLevelRuleTaskTypes.Remove(item);//иначе после .Remove не триггерит то, что отношение признано many-to-many
            }
            ServiceLevelRuleTaskTypes.AddRange(listTaskTypeId.Where(t => ServiceLevelRuleTaskTypes.All(at => at.TaskTypeId != t)).Select(m => new ServiceLevelRuleTaskType { TaskTypeId = m }));

            foreach (var item in ServiceLevelRuleAssetTypes.Where(t => !listAssetTypeId.Any(m => m == t.AssetTypeId)).ToList())
            {
                ServiceLevelRuleAssetTypes.Remove(item);
                dc.ServiceLevelRuleAssetTypes.Remove(item);//иначе после .Remove не триггерит то, что отношение признано many-to-many
            }
            ServiceLevelRuleAssetTypes.AddRange(listAssetTypeId.Where(t => ServiceLevelRuleAssetTypes.All(at => at.AssetTypeId != t)).Select(m => new ServiceLevelRuleAssetType { AssetTypeId = m }));

            foreach (var item in ServiceLevelRuleCategories.Where(t => !listCategoryId.Any(m => m == t.CategoryId)).ToList())
            {
                ServiceLevelRuleCategories.Remove(item);
                dc.ServiceLevelRuleCategories.Remove(item);//иначе после .Remove не триггерит то, что отношение признано many-to-many
            }
            ServiceLevelRuleCategories.AddRange(listCategoryId.Where(t => ServiceLevelRuleCategories.All(at => at.CategoryId != t)).Select(m => new ServiceLevelRuleCategory { CategoryId = m }));

            foreach (var item in ServiceLevelRuleUsers.Where(t => !listUserId.Any(m => m == t.UserId)).ToList())
            {
                ServiceLevelRuleUsers.Remove(item);
                dc.ServiceLevelRuleUsers.Remove(item);//иначе после .Remove не триггерит то, что отношение признано many-to-many
            }
            ServiceLevelRuleUsers.AddRange(listUserId.Where(t => ServiceLevelRuleUsers.All(at => at.UserId != t)).Select(m => new ServiceLevelRuleUser { UserId = m }));

            foreach (var item in ServiceLevelRuleCompanies.Where(t => !listCompanyId.Any(m => m == t.CompanyId)).ToList())
            {
                ServiceLevelRuleCompanies.Remove(item);
                dc.ServiceLevelRuleCompanies.Remove(item);//иначе после .Remove не триггерит то, что отношение признано many-to-many
            }
            ServiceLevelRuleCompanies.AddRange(listCompanyId.Where(t => ServiceLevelRuleCompanies.All(at => at.CompanyId != t)).Select(m => new ServiceLevelRuleCompany { CompanyId = m }));
        }
    }
}
