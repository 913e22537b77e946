/*
 * Narrows a query of workflow rules by the asset types linked to them, and reuses the column,
 * caption and dictionary handling of WorkflowRuleFilterCondition. The Type and Value set on the
 * base pick the branch. Types 3 and 4 only test whether any asset type link exists. Types 1 and 2
 * parse Value into ids and keep the rules that are linked to the first id.
 */
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Filters
{
    /// <summary>
    /// выборка из таблицы с данными по типам ресурсов
    /// </summary>
    public class WorkflowRuleAssetTypeFilterCondition : WorkflowRuleFilterCondition
    {
        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="column">имя колонки</param>
        /// <param name="caption">имя выводимое на экран</param>
        /// <param name="dictionary">готовая выборка по которой будет проверяться фильтр</param>
        public WorkflowRuleAssetTypeFilterCondition(string column, string caption, IQueryable dictionary)
            : base(column, caption, dictionary, "Id", "Name")
        {
        }

        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="column">имя колонки</param>
        /// <param name="caption">имя выводимое на экран</param>
        /// <param name="dictionary">готовая выборка по которой будет проверяться фильтр</param>
        /// <param name="valuefield">имя поля со значением</param>
        /// <param name="displayfield">имя поля выводимого на экран</param>
        public WorkflowRuleAssetTypeFilterCondition(string column, string caption, IQueryable dictionary, string valuefield, string displayfield)
            : base(column, caption, dictionary, valuefield, displayfield)
        {
            // Only this overload sets Entity; the three-argument constructor chains straight to
            // the base with Id and Name, so this class leaves Entity unset there.
            Entity = "AssetType";
        }

        /// <summary>
        /// осуществляет фильтрацию
        /// </summary>
        /// <param name="list">данные</param>
        /// <returns>выборка удовлетворяющая условиию фильтра</returns>
        public override IQueryable<WorkflowRule> Filter(IQueryable<WorkflowRule> list)
        {
            // Types 3 and 4 are checked before Value is looked at, so they filter even when Value
            // is empty.
            if (Type == 3)
            {
                return list.Where(t => t.WorkflowRuleAssetTypes.Count != 0);
            }

            if (Type == 4)
            {
                return list.Where(t => t.WorkflowRuleAssetTypes.Count == 0);
            }

            // A Type of zero or below, or an empty Value, returns the query unchanged.
            if (Type < 1 || string.IsNullOrEmpty(Value))
            {
                return list;
            }

            var ids = Value.GetIdsFromString();

            // A null or empty id array from GetIdsFromString falls through and returns the query
            // as it is.
            if (ids != null && ids.Length > 0)
            {
                switch (Type)
                {
                    case 1:
                        // Only ids[0] is used: if parsing yields [5, 8], rules linked to asset
                        // type 5 are kept and 8 is ignored. Case 2 builds the same predicate.
                        return list.Where(t => t.WorkflowRuleAssetTypes.Select(tt => tt.AssetTypeId).Contains(ids[0]));
                    case 2:
                        return list.Where(t => t.WorkflowRuleAssetTypes.Select(tt => tt.AssetTypeId).Contains(ids[0]));
                }
            }

            // Any Type above 4 reaches this line and gets the query back unfiltered.
            return list;
        }
    }
}
