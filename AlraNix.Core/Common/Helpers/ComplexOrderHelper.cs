using System;
using AlraNix.Common.Enums;

namespace AlraNix.Common.Helpers
{
    /// <summary>
    /// Генератор для работы с комплексными заявками
    /// </summary>
    public static class ComplexOrderHelper
    {
        /// <summary>
        /// Перечисление исполнителей (для опознания сотрудник или группа)
        /// </summary>
        public enum ExecutorEnum
        {
            None = 0,
            /// <summary>
            /// Сотрудник
            /// </summary>
            ExecutorUser = 1,
            /// <summary>
            /// Группа
            /// </summary>
            ExecutorGroup = 2
        }

        /// <summary>
        /// Возвращает имя исполнителя (для которйо размещено время на заявке) по состоянию и имени
        /// </summary>
        /// <param name="state">Состояние</param>
        /// <param name="name">Имя</param>
        public static string GenerateExecutorName(this ExecutorEnum state, object name)
        {
            // None, or any other value, yields an empty string.
            if (state == ExecutorEnum.ExecutorUser)
                return "(И) " + name;
            if (state == ExecutorEnum.ExecutorGroup)
                return "(Г) " + name;

            return String.Empty;
        }

        /// <summary>
        /// Возвращает Id исполнителя (для которйо размещено время на заявке) по состоянию и Id
        /// </summary>
        /// <param name="state">Состояние</param>
        /// <param name="id">Id</param>
        public static string GenerateExecutorId(this ExecutorEnum state, object id)
        {
            // The prefix tells user ids ("eu|") from group ids ("eg|"); for user 42 the result is
            // "eu|42".
            if (state == ExecutorEnum.ExecutorUser)
                return "eu|" + id;

            if (state == ExecutorEnum.ExecutorGroup)
                return "eg|" + id;

            return String.Empty;
        }
    }
}
