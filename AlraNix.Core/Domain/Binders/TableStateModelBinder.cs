/*
 * Builds a TableState for an action parameter from the current request and user. BindModelAsync
 * first calls SetInit, which reads the TableStateModelBinderAttribute on the bound parameter and
 * stores its configurator path, action key and ignored-key list in instance fields. It then
 * combines the lowercased controller and action names, the request values stateid, reset, count
 * and totalcount, and the user's identity into a call to ITableStateService.GetTableState. Search
 * settings are then filled from the returned state's "tb_" entries. The method does all its work
 * synchronously and returns a completed task.
 */
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Binders
{
    /// <summary>
    /// Объект биндинга модели не зависимо от количества TableState в конструкторе
    /// </summary>
    internal sealed class TableStateModelBinder : IModelBinder
    {
        #region Поля

        /// <summary>
        /// Путь конфигуратора
        /// </summary>
        private string _configuratorPath;

        /// <summary>
        /// Ключ действия
        /// </summary>
        private string _actionKey;

        /// <summary>
        /// Ключи которые не учавствуют в формировании имени таблицы
        /// </summary>
        private string _filterIndependentKeys;

        /// <summary>
        /// Инициализирует
        /// </summary>
        private void init(
            string configuratorPath, 
            string actionKey, 
            string filterIndependentKeys)
        {
            _configuratorPath = configuratorPath;
            _actionKey = actionKey;
            _filterIndependentKeys = filterIndependentKeys;
        }

        #endregion

        #region Функции

        /// <summary>
        /// Связывает модель
        /// </summary>
        /// <param name="bindingContext">Контекст модели привязки</param>
        /// <returns></returns>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // Must run first, because every later step reads the three fields that this call
            // overwrites.
            SetInit(bindingContext);

            // Проверка объекта User
            if (
                bindingContext.HttpContext.User is AlraNix.Security.IAlraNixPrincipal principal)
            {
                // Получить пользователя
                AlraNix.Security.IAlraNixIdentity identity = (AlraNix.Security.IAlraNixIdentity)principal.Identity;

                // Имя контроллера                
                string controllerName = bindingContext.ActionContext.RouteData.Values["controller"]
                    .ToString()
                    .ToLower();

                // Имя действия                
                string actionName = _actionKey ??
                                    Common.Helpers.RequestHelper.QueryForm(bindingContext.HttpContext.Request, "actionKey");

                // The attribute's ActionKey wins, then a non-empty "actionKey" request value, then
                // the route action. For example, with no attribute key, an empty request value and
                // route action "Index", the result is "index".
                actionName = (string.IsNullOrEmpty(actionName)
                    ? bindingContext.ActionContext.RouteData.Values["action"].ToString()
                    : actionName).ToLower();

                // Идентификатор состояния
                var stateId = bindingContext.ValueProvider.GetValue("stateid");
                // A missing or empty stateid gives null, and a value that is not an integer makes
                // the conversion throw.
                int? iStateId = string.IsNullOrEmpty(stateId.Values) ? null : Convert.ToInt32(stateId.Values);

                // Сбросить
                var reset = bindingContext.ValueProvider.GetValue("reset");
                // The result is true only when reset is present and parses as true, so a missing
                // value and "false" both give false.
                bool bReset = !string.IsNullOrEmpty(reset.Values) && Convert.ToBoolean(reset.Values);
                
                // Количество записей
                var count = bindingContext.ValueProvider.GetValue("count");
                // A missing or empty count gives null, which later becomes 0.
                int? iCount = string.IsNullOrEmpty(count.Values) ? null : Convert.ToInt32(count.Values);

                // Общее количество
                var totalcount = bindingContext.ValueProvider.GetValue("totalcount");
                // Uses the same rule as reset: only a present value that parses as true enables
                // the total count.
                bool bTotalCount = !string.IsNullOrEmpty(totalcount.Values) && Convert.ToBoolean(totalcount.Values);

                // Состояние
                ITableStateService ITableStateService = AppServicesHelper.Services.GetRequiredService<ITableStateService>();

                // Создать и вернуть модель                    
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    // Splits the attribute's comma-separated keys and trims each one, so "page,
                    // sort" becomes ["page","sort"]. With no attribute value, null is passed on.
                    string[] ignoredParameters = _filterIndependentKeys?.Split(',')
                        .Select((x) =>
                        {
                            return x.Trim();
                        })
                        .ToArray();
                    // Receives the lowercased names, so state lookups do not depend on the case
                    // used in the route or request.
                    var tableState = ITableStateService.GetTableState(_configuratorPath, dc, controllerName, actionName, identity, iStateId, bReset, ignoredParameters);

                    // With no stateid in the request this is 0, and the tb_stateid entry below can
                    // still replace it.
                    tableState.StateId = iStateId ?? default(int);
                    tableState.Reset = bReset;

                    // Общее количество
                    tableState.TotalCount = bTotalCount;

                    // Количество записей
                    tableState.Count = iCount ?? 0;

                    tableState.SearchString = tableState.State["tb_search"];

                    tableState.SearchWords = tableState.State["tb_searchwords"];

                    tableState.SearchFilter = TaskSearchHelper.GetTaskFilterCollection(tableState.State["tb_tasksearchfilter"]);

                    if (tableState.SearchFilter.Count > 0)
                    {
                        // Loads values from the database only when the parsed filter has entries,
                        // which is why this must stay inside the using block that owns dc.
                        tableState.TempSearchValues = TaskSearchHelper.GetSearchTempModel(dc, tableState.SearchFilter);
                    }

                    // A missing entry gives false, while text that is not a boolean makes
                    // bool.Parse throw.
                    tableState.IsLikeSearch = tableState.State["tb_islikesearch"] != null && bool.Parse(tableState.State["tb_islikesearch"]);
                    tableState.IsSearchWithoutFilter = tableState.State["tb_issearchwithoutfilter"] != null && Boolean.Parse(tableState.State["tb_issearchwithoutfilter"]);

                    var dataStateId = tableState.State["tb_stateid"];
                    // A saved tb_stateid overrides the request value. For example, with request
                    // stateid=5 and tb_stateid "12", StateId ends as 12. Empty or whitespace
                    // entries are ignored.
                    if (!string.IsNullOrWhiteSpace(tableState.State["tb_stateid"]))
                    {
                        tableState.StateId = Convert.ToInt32(dataStateId);
                    }

                    // Success is set only for an alranix principal; for any other user the
                    // result stays unset and binding fails.
                    bindingContext.Result = ModelBindingResult.Success(tableState);
                }
            }

            // Вернуть результат
            return Task.CompletedTask;
        }

        /// <summary>
        /// Устанавливает инициализацию
        /// </summary>
        /// <param name="bindingContext">Контекст модели привязки</param>
        private void SetInit(ModelBindingContext bindingContext) 
        {
            // Finds the action parameter whose name equals the field being bound. If there is
            // none, the result is null and all three settings become null.
            var controllerParameterDescriptor = (ControllerParameterDescriptor)bindingContext.ActionContext.ActionDescriptor.Parameters.FirstOrDefault(p => p.Name == bindingContext.FieldName);

            // Looks only at attributes declared directly on the parameter (inherit is false) and
            // takes the first match.
            var controllerAttr = controllerParameterDescriptor?.ParameterInfo.GetCustomAttributes(
               typeof(TableStateModelBinderAttribute), false).FirstOrDefault() as TableStateModelBinderAttribute;

            init(
                controllerAttr?.ConfiguratorPath,
                controllerAttr?.ActionKey,
                controllerAttr?.FilterIndependentKeys);
        }

        #endregion
    }
}
