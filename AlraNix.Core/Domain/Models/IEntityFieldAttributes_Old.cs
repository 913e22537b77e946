using System;
using System.Collections.Generic;

namespace AlraNix.Domain.Models
{
    // Интерфейс для работы атрибутов сущности
    public interface IEntityFieldAttributes_Old<TField> where TField : IField
    {
        /// <summary>
        /// Возвращает значение атрибута str или throw InvalidOperationException если value == null
        /// </summary>
        /// <param name="id">Номер атрибута</param>
        /// <returns>
        /// value.ToString() или NullString если нет значения или str нулевой
        /// </returns>
        string GetAttribute(int id);

        /// <summary>
        /// Возвращает значение атрибута str или throw InvalidOperationException если value == null
        /// </summary>
        /// <param name="id">Номер атрибута</param>
        /// <param name="format">format value.ToString(format) или UTC</param>
        /// <returns>
        /// value.ToString(format.Replace("UTC",localUTC+"'UTC'")) или NullString
        ///  если нет значения или str нулевой
        /// </returns>
        string GetAttribute(int id, string format);

        /// <summary>
        /// Возвращает значение атрибута str или throw InvalidOperationException если value == null
        /// </summary>
        /// <param name="companyFields">
        /// Поля компании для определения значений для SELECT
        /// </param>
        /// <param name="id">Номер атрибута</param>
        /// <param name="format">format value.ToString(format) или UTC</param>
        /// <param name="localTimeZone">строка локально UTC = "+10:00"</param>
        /// <returns>
        /// value.ToString(format.Replace("UTC",localUTC+"'UTC'")) или NullString
        ///  если нет значения или str нулевой
        /// </returns>
        string GetAttribute(IEnumerable<TField> companyFields, int id, string format, string localTimeZone);
    }
}
