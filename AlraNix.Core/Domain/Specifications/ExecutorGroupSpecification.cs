#nullable disable
using System;
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using AlraNix.Specifications;

namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Спецификации запросов для модели ExecutorGroup
    /// </summary>
    public static class ExecutorGroupSpecification
    {
        /// <summary>
        /// Возвращает группы исполнителей, удволетворяющие поисковому условию
        /// </summary>
        /// <param name="search">Поисковая строка</param>
        /// <returns>Спецификация</returns>
        public static Specification<ExecutorGroup> Search(string search)
        {
            // A null or empty search matches every group.
            if (string.IsNullOrEmpty(search))
                return new Specification<ExecutorGroup>(eg => true);
            // The pattern becomes "%word%word%"; a multi-word search needs the words in the same
            // order in the name.
            search = $"%{search.ToLower().Replace(' ', '%')}%";
            return new Specification<ExecutorGroup>(eg => EF.Functions.ILike(eg.Name.ToLower(), search));
        }
    }
}
