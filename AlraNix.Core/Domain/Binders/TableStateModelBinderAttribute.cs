using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Domain.Binders
{
    /// <summary>
    /// Биндинг состояния таблицы
    /// </summary>
    public class TableStateModelBinderAttribute : ModelBinderAttribute
    {
        /// <summary>
        /// Ключ действия (контроллера) для указанной модели
        /// </summary>
        public string ActionKey { get; set; }
        /// <summary>
        /// Path of the table configurator passed to the binder.
        /// </summary>
        public string ConfiguratorPath { get; set; }
        public string FilterIndependentKeys { get; set; }

        /// <summary>
        /// Routes binding of the marked parameter through TableStateModelBinder.
        /// </summary>
        public TableStateModelBinderAttribute()
        {
            BinderType = typeof(TableStateModelBinder);
        }
    }
}
