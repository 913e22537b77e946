/*
 * Turns a service level rule into display text. Each linked collection (services, task types,
 * asset types, categories, users and companies) is reduced to the names of its linked entities and
 * joined into one comma-separated string. Long lists are cut short with an ellipsis, and an empty
 * collection shows a localized label instead.
 */
using System.Linq;
using System.Collections.Generic;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models
{
    public class ServiceLevelRuleFullView
    {
        public ServiceLevelRule Rule { get; private set; }

        public string Services { get; private set; }

        public string TaskTypes { get; private set; }


        public string AssetTypes { get; private set; }


        public string Categories { get; private set; }

        public string Users { get; private set; }

        public string Companies { get; private set; }

        /// <summary>
        /// Every navigation collection and each linked entity must already be loaded, because all
        /// names are read here once and never refreshed.
        /// </summary>
        public ServiceLevelRuleFullView(ServiceLevelRule rule)
        {
            Rule = rule;

            Services = GetEntity(rule.ServiceLevelRuleServices.Select(s => s.Service.Name).ToList());

            TaskTypes = GetEntity(rule.ServiceLevelRuleTaskTypes.Select(s => s.TaskType.Name).ToList());

            AssetTypes = GetEntity(rule.ServiceLevelRuleAssetTypes.Select(s => s.AssetType.Name).ToList());

            Categories = GetEntity(rule.ServiceLevelRuleCategories.Select(s => s.Category.Name).ToList());

            Users = GetEntity(rule.ServiceLevelRuleUsers.Select(s => s.User.Name).ToList());

            Companies = GetEntity(rule.ServiceLevelRuleCompanies.Select(s => s.Company.Name).ToList());
        }

        static string GetEntity(List<string> data)
        {
            string result = "";
            if (data.Count > 0)
            {
                foreach (var d in data)
                {
                    // The length is checked before each append, so the text can pass 200
                    // characters by one whole name. Example: names of 150 and 100 characters give
                    // 252 characters with no ellipsis, and a third name only adds " ...".
                    if (result.Length > 200)
                    {
                        result += " ...";
                        break;
                    }

                    if (!string.IsNullOrEmpty(result))
                        result += ", ";

                    result += d;
                }
            }
            else
            {
                // An empty collection yields the localized ServiceLevelRule.Any resource text
                // rather than an empty string.
                result = ResourceHelper.GeneralResource("ServiceLevelRule.Any");
            }

            return result;
        }
    }
}
