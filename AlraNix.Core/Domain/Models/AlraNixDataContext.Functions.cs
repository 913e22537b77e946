using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Database functions (schema public, quoted names as here). In a query they are translated;
    /// called directly, the scalar ones run a SELECT of the function.
    /// </summary>
    public partial class AlraNixDataContext
    {
        private T Scalar<T>(FormattableString sql) => Database.SqlQuery<T>(sql).AsEnumerable().FirstOrDefault();

        public IQueryable<SDF_SplitStringResult> SDF_SplitString(string str, char separator) => FromExpression(() => SDF_SplitString(str, separator));
        public IQueryable<NameOrderResult> uf_CategoryNameOrder(string lang) => FromExpression(() => uf_CategoryNameOrder(lang));
        public IQueryable<NameOrderResult> uf_ServiceNameOrder(string lang) => FromExpression(() => uf_ServiceNameOrder(lang));
        public IQueryable<KBTagValueOrderResult> uf_KBTagValueOrder(string lang) => FromExpression(() => uf_KBTagValueOrder(lang));
        public IQueryable<TaskStatusTransitionResult> uf_GetTaskStatusTransitions(int taskId) => FromExpression(() => uf_GetTaskStatusTransitions(taskId));
        public IQueryable<IdResult> tf_TaskServiceAssets(int serviceId) => FromExpression(() => tf_TaskServiceAssets(serviceId));
        public IQueryable<IdResult> tf_ContainsFullTaskTable(string search, bool isNotClient) => FromExpression(() => tf_ContainsFullTaskTable(search, isNotClient));

        public string uf_GetTaskAttribute(int taskId, int typeId, int taskTypeId, int fieldId, string lang) => Scalar<string>($"SELECT public.\"uf_GetTaskAttribute\"({taskId}, {typeId}, {taskTypeId}, {fieldId}, {lang}) AS \"Value\"");
        public string uf_GetUserDataAttribute(int userId, int fieldId) => Scalar<string>($"SELECT public.\"uf_GetUserDataAttribute\"({userId}, {fieldId}) AS \"Value\"");
        public string uf_GetCompanyDataAttribute(int companyId, int fieldId) => Scalar<string>($"SELECT public.\"uf_GetCompanyDataAttribute\"({companyId}, {fieldId}) AS \"Value\"");
        public string uf_GetAssetAttribute(int assetId, int fieldId) => Scalar<string>($"SELECT public.\"uf_GetAssetAttribute\"({assetId}, {fieldId}) AS \"Value\"");
        public string uf_GetAssetAttributeForMergedFields(int assetId, int typeId, string fieldsXml) => Scalar<string>($"SELECT public.\"uf_GetAssetAttributeForMergedFields\"({assetId}, {typeId}, {fieldsXml}) AS \"Value\"");
        public DateTime? uf_GetDateTaskAttribute(int taskId, int fieldId) => Scalar<DateTime?>($"SELECT public.\"uf_GetDateTaskAttribute\"({taskId}, {fieldId}) AS \"Value\"");
        public DateTime? uf_GetDateUserAttribute(int userId, int fieldId) => Scalar<DateTime?>($"SELECT public.\"uf_GetDateUserAttribute\"({userId}, {fieldId}) AS \"Value\"");
        public DateTime? uf_GetDateCompanyAttribute(int companyId, int fieldId) => Scalar<DateTime?>($"SELECT public.\"uf_GetDateCompanyAttribute\"({companyId}, {fieldId}) AS \"Value\"");
        public DateTime? uf_GetDateAssetAttribute(int assetId, int fieldId) => Scalar<DateTime?>($"SELECT public.\"uf_GetDateAssetAttribute\"({assetId}, {fieldId}) AS \"Value\"");
        public float? uf_GetNumericTaskAttribute(int taskId, int fieldId) => Scalar<float?>($"SELECT public.\"uf_GetNumericTaskAttribute\"({taskId}, {fieldId}) AS \"Value\"");
        public float? uf_GetNumericUserAttribute(int userId, int fieldId) => Scalar<float?>($"SELECT public.\"uf_GetNumericUserAttribute\"({userId}, {fieldId}) AS \"Value\"");
        public float? uf_GetNumericCompanyAttribute(int companyId, int fieldId) => Scalar<float?>($"SELECT public.\"uf_GetNumericCompanyAttribute\"({companyId}, {fieldId}) AS \"Value\"");
        public float? uf_GetNumericAssetAttribute(int assetId, int fieldId) => Scalar<float?>($"SELECT public.\"uf_GetNumericAssetAttribute\"({assetId}, {fieldId}) AS \"Value\"");
        public decimal? uf_TryConvertToNumeric(string value) => Scalar<decimal?>($"SELECT public.\"uf_TryConvertToNumeric\"({value}) AS \"Value\"");
        public string uf_GetServiceName(int serviceId, string lang) => Scalar<string>($"SELECT public.\"uf_GetServiceName\"({serviceId}, {lang}) AS \"Value\"");
        public string uf_GetServiceDescription(int serviceId, string lang) => Scalar<string>($"SELECT public.\"uf_GetServiceDescription\"({serviceId}, {lang}) AS \"Value\"");
        public bool uf_IsCategoryNameExist(string name, int categoryId, string lang) => Scalar<bool>($"SELECT public.\"uf_IsCategoryNameExist\"({name}, {categoryId}, {lang}) AS \"Value\"");
        public string uf_GetTaskAssets(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskAssets\"({taskId}) AS \"Value\"");
        public string uf_GetTaskCategories(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskCategories\"({taskId}) AS \"Value\"");
        public string uf_GetTaskExecutors(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskExecutors\"({taskId}) AS \"Value\"");
        public string uf_GetTaskObservers(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskObservers\"({taskId}) AS \"Value\"");
        public string uf_GetTaskCoordinators(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskCoordinators\"({taskId}) AS \"Value\"");
        public string uf_GetTaskExecutorGroupMembers(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskExecutorGroupMembers\"({taskId}) AS \"Value\"");
        public string uf_GetTaskExecutorGroupOperator(int taskId) => Scalar<string>($"SELECT public.\"uf_GetTaskExecutorGroupOperator\"({taskId}) AS \"Value\"");
        public int? uf_GetUserManagerId(int userId) => Scalar<int?>($"SELECT public.\"uf_GetUserManagerId\"({userId}) AS \"Value\"");

        /// <summary>Size of the current database, e.g. "12 MB".</summary>
        public string uf_GetDbSize() => Scalar<string>($"SELECT public.\"uf_GetDbSize\"() AS \"Value\"");

        /// <summary>Moves every reference to deletedUserId onto selectedUserId.</summary>
        public int up_MergeUsersInForeignTables(int deletedUserId, int selectedUserId) =>
            Database.ExecuteSql($"SELECT public.\"up_MergeUsersInForeignTables\"({deletedUserId}, {selectedUserId})");
    }

    public class SDF_SplitStringResult
    {
        public string part { get; set; }
    }

    /// <summary>Row of uf_CategoryNameOrder / uf_ServiceNameOrder: the name in the asked language.</summary>
    public class NameOrderResult
    {
        public int Id { get; set; }
        public string CurrentName { get; set; }
    }

    public class KBTagValueOrderResult
    {
        public int TagId { get; set; }
        public string CurrentName { get; set; }
    }

    public class TaskStatusTransitionResult
    {
        public int? FromStatusId { get; set; }
        public int? ToStatusId { get; set; }
        public DateTime? FromStatusDate { get; set; }
        public DateTime? ToStatusDate { get; set; }
    }

    public class IdResult
    {
        public int Id { get; set; }
    }
}
