#nullable disable
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using AlraNix.Specifications;

namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Спецификации запросов для модели AssetType
    /// </summary>
    public static class AssetTypeSpecification
    {
        /// <summary>
        /// Возвращает все типы активов
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <returns>Спецификация</returns>
        public static ISpecification<AssetType> AllAssetTypes(AlraNixDataContext dc)
        {
            // Every asset type matches; the context is not used.
            return new Specification<AssetType>(c => true);
        }
    }
}
