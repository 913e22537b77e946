using System;
using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Http;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Объекты задачи: Файлы
/// </summary>
public interface IFileService
{
    /// <summary>
    /// Получение файла по ID
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="id"><see cref="ILifeTimeFile"/></param>
    /// <returns><see cref="TaskFile"/></returns>
    TaskFileView Get(AlraNixDataContext dc, int id);

    /// <summary>
    /// Загрузить файл
    /// </summary>
    /// <param Name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="data">Files with path and descriptions</param>
    /// <returns>result</returns>
    IEnumerable<string?> Post(AlraNixDataContext dc, IEnumerable<Tuple<IFormFile?, string?, int?>?>? data);
}
