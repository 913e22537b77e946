/*
 * Enforces the tariff plan's cap on executors, meaning users whose role has TypeId 1, before
 * users, roles, companies or service assignments change. Each check returns quietly when the plan
 * is Enterprise or Professional, or when the change cannot add a new executor. Otherwise it
 * compares the projected count with GetMaxExecutors and throws ArgumentException with a localized
 * message when the cap would be exceeded. The current count comes from GetCountOfExecutors, so
 * users already found by IsUserAlreadyExecutor are skipped to avoid counting them twice. Some
 * methods read the plan from the tariffplan app setting and others from the tariff entry of the
 * shared application dictionary.
 */
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Concurrent;
using System.Linq;
using AppServicesHelper = AlraNix.Helpers.AppServicesHelper;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Вспомогательный класс для проверки прав доступа к данным
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// Проверка, что добавляя пользователя, у данных компаний, не будет преодолен лимит
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="companyIds"></param>
        public static void IsExceedExecutorsWhenCompaniesAddOnService(AlraNixDataContext dc, int[] companyIds)
        {
            // Enum.Parse with ignoreCase true accepts the setting in any letter case, but throws
            // if the setting is missing or names no TariffPlan member.
            var plan = Enum.Parse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true);

            if (plan == TariffPlan.Enterprise || plan == TariffPlan.Professional)
            {
                return;
            }

            // Counts only active executor-role users of the given companies who are not yet an
            // executor on any non-deleted service row. Users who are already assigned are in
            // GetCountOfExecutors, so counting them here would count them twice. The service-row
            // test does not look at IsArchive.
            var count = dc.Users.Count(x => companyIds.Contains(x.CompanyId) && x.Role.TypeId == 1 && !x.IsArchive && !dc.ServiceUserSimplyViews.Any(su => su.UserId == x.Id && su.Role.TypeId == 1 && !su.IsDeleted));

            // With zero newcomers the total cannot grow, so the limit lookup is skipped.
            if (count > 0)
            {
                // Example: a max of 5, 3 executors already on services and 3 newcomers give 6 > 5,
                // so IsExceedIfPlusExecutors throws.
                IsExceedIfPlusExecutors(dc, count);
            }
        }

        /// <summary>
        /// Проверка, что добавление кол-ва пользователей ридет к тому, что лимит будет превышен
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="executorsAdd"></param>
        public static void IsExceedIfPlusExecutors(AlraNixDataContext dc, int executorsAdd)
        {
            var plan = Enum.Parse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true);

            if (plan == TariffPlan.Enterprise || plan == TariffPlan.Professional)
            {
                return;
            }

            // If max is null, the lifted comparison count > max is false and nothing is thrown.
            var max = GetMaxExecutors(dc);
            var count = GetCountOfExecutors(dc);

            // The projected total is the distinct service executors plus the users being added.
            count += executorsAdd;
            if (count > max)
            {
                throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutors"));
            }
        }

        /// <summary>
        /// Проверка на превышение кол-ва исполнителей
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="userBefore"></param>
        /// <param name="userAfter"></param>
        public static void IsExecutorsCountExceeded(AlraNixDataContext dc, User userBefore, User userAfter)
        {
            // A null userAfter leaves nothing to validate. Otherwise the overload runs with the
            // after-state role, company and archive flag.
            if (userAfter != null)
            {
                IsExecutorsCountExceeded(dc, userBefore, userAfter.RoleId, userAfter.CompanyId, userAfter.IsArchive);
            }
        }

        /// <summary>
        /// Проверка, что при добавлении пользователя в сервис, рус не будет смена роли будет превышен лимит исполнителей
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="userId"></param>
        /// <param name="setRoleId"></param>
        /// <param name="serviceRoleId"></param>
        /// <param name="role"></param>
        public static void IsExceedExecutorsOnService(AlraNixDataContext dc, int userId, int setRoleId,
            int? serviceRoleId, Role role = null)
        {
            var plan = Enum.Parse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true);

            if (plan == TariffPlan.Enterprise || plan == TariffPlan.Professional)
            {
                return;
            }

            // The role is loaded by setRoleId only when the caller did not pass one.
            role = role == null ? dc.Roles.FirstOrDefault(x => x.Id == setRoleId) : role;
            // Returns when the new role is not an executor role, when the service role stays the
            // same, or when the user is already an executor on some service. In each of these
            // cases the distinct count cannot grow.
            if (role.TypeId != 1 || serviceRoleId == setRoleId || IsUserAlreadyExecutor(dc, userId))
            {
                return;
            }

            var max = GetMaxExecutors(dc);
            // Adds one for this user becoming a new executor. Example: a max of 3 and a count of 3
            // give 4 > 3, which throws.
            var count = GetCountOfExecutors(dc) + 1;

            if (count > max)
            {
                throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutors"));
            }
        }

        /// <summary>
        /// Проверка, что при редактировании пользователь, результирующая кол-во исполнителей будет больше допустимой
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="userBefore"></param>
        /// <param name="setRoleId"></param>
        /// <param name="userAfterArchive"></param>
        /// <param name="setCompanyId"></param>
        public static void IsExecutorsCountExceeded(AlraNixDataContext dc, User userBefore, int setRoleId, int setCompanyId, 
            bool userAfterArchive = false)
        {
            // Skips the check when there is no limit, when input is incomplete (null user, zero
            // role id or zero company id), or when the new role exists and is not an executor
            // role. For an existing user (Id not 0) it also skips when the user is being archived,
            // keeps the same role and company while staying active, or is already an executor.
            // Because && binds tighter than ||, that last group applies only to existing users.
            if (IsNoLimitExecutors() 
                    || userBefore == null || setRoleId == 0 || setCompanyId == 0
                    || dc.Roles.Any(x => x.Id == setRoleId && x.TypeId != 1)
                    || userBefore.Id != 0 && (userAfterArchive
                        || !userAfterArchive && !userBefore.IsArchive && userBefore.RoleId == setRoleId && userBefore.CompanyId == setCompanyId
                        || IsUserAlreadyExecutor(dc, userBefore.Id)))
            {
                return;
            }

            var rolenew = dc.Roles.FirstOrDefault(x => x.Id == setRoleId);
            var companynew = dc.Companies.FirstOrDefault(x => x.Id == setCompanyId);
            // Unknown role or company ids end the check without an error.
            if (rolenew == null || companynew == null)
            {
                return;
            }

            var max = GetMaxExecutors(dc);
            var count = GetCountOfExecutors(dc);

            // Id 0 marks a new user. It fails if the active executor-role users in the whole
            // system would exceed max, or if the target company has service companies and the
            // service executor count would exceed max. Example: a max of 3 with 3 system executors
            // throws even for a company without services.
            if (userBefore.Id == 0)
            {
                if (GetSystemExecutorsCount(dc) + 1 > max || companynew != null && companynew.ServiceCompanies.Any() && count + 1 > max)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutors"));
                }
            }

            // The new role is reused when the role id is unchanged. Otherwise the old role is
            // loaded and may be null.
            var roleold = userBefore.RoleId == setRoleId ? rolenew : dc.Roles.FirstOrDefault(x => x.Id == userBefore.RoleId);
            // Only an existing user whose projected count is above max can throw here. New users
            // skip this block because their Id is 0.
            if (userBefore.Id != 0 && count + 1 > max)
            {
                // Throws in two cases. First, an archived user being restored who still has a
                // non-deleted executor row, where archived rows count. Second, a user who changes
                // from a non-executor role, or who moves to another company, when the new company
                // has service companies.
                if (!userAfterArchive && userBefore.IsArchive && IsArchiveUserAlreadyExecutor(dc, userBefore.Id)
                        || (setRoleId != userBefore.RoleId && roleold != null && roleold.TypeId != 1 || setCompanyId != userBefore.CompanyId) 
                           && companynew.ServiceCompanies.Any())
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutors"));
                }
            }
        }

        /// <summary>
        /// Проверка, что добавление исполнителя в группу преодолеет лимит
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="userid"></param>
        public static void CanAddAsExecutorGroupExecutor(AlraNixDataContext dc, int userid)
        {
            var plan = Enum.Parse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true);

            if (plan == TariffPlan.Enterprise || plan == TariffPlan.Professional)
            {
                return;
            }

            var user = dc.Users.FirstOrDefault(x => x.Id == userid);
            // Missing users, non-executor roles and existing executors cannot raise the count.
            if (user == null || user.Role.TypeId != 1 || IsUserAlreadyExecutor(dc, userid))
            {
                return;
            }

            var max = GetMaxExecutors(dc);
            var count = GetCountOfExecutors(dc) + 1;

            if (count > max)
            {
                throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutors"));
            }
        }

        /// <summary>
        /// Проверка, что разблокировка компании преодолеет лимит исполнителей
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="serviceUser"></param>
        public static void IsMaxExecutorFromUnblockOnService(AlraNixDataContext dc, ServiceUser serviceUser)
        {
            // Goes on only when the effective role is an executor role and the user is not yet an
            // executor on any service. The effective role is the service-level role when RoleId is
            // set, and the user's own role otherwise. Example: a null RoleId with a user role of
            // TypeId 1 is checked.
            if (IsNoLimitExecutors() || !((serviceUser.RoleId.HasValue || serviceUser.User.Role.TypeId == 1) && (!serviceUser.RoleId.HasValue || serviceUser.Role.TypeId == 1) && !IsUserAlreadyExecutor(dc, serviceUser.UserId)))
            {
                return;
            }

            var max = GetMaxExecutors(dc);
            var count = GetCountOfExecutors(dc) + 1;

            if (count > max)
            {
                throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutors"));
            }
        }

        /// <summary>
        /// Определяет, что сейчас нет лимита на выбор исполнителей, согласно тарифному плану
        /// </summary>
        public static bool IsNoLimitExecutors()
        {
            // Reads the plan from the shared application dictionary rather than the app setting. A
            // missing tariff entry throws.
            var app = (ConcurrentDictionary<string, object>)AppServicesHelper.Application;
            TariffPlan plan = (TariffPlan)app["tariff"];

            return plan == TariffPlan.Enterprise || plan == TariffPlan.Professional;
        }

        /// <summary>
        /// Получение лимита на выбор исполнителей, согласно тарифному плану
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static int? GetMaxExecutors(AlraNixDataContext dc)
        {
            var app = (ConcurrentDictionary<string, object>)AppServicesHelper.Application;
            TariffPlan plan = (TariffPlan)app["tariff"];

            if (plan == TariffPlan.Enterprise || plan == TariffPlan.Professional)
            {
                // Null stands for no limit.
                return null;
            }

            // A maxexecutors system field, with its key matched in lower case, replaces the plan
            // default whenever it parses as an integer.
            var maxfield = dc.SystemFields.FirstOrDefault(x => x.Key.ToLower() == "maxexecutors")?.Value;

            if (!int.TryParse(maxfield, out int max))
            {
                // Plan defaults apply when the field is missing or is not a number. Any other plan
                // gets 0, so any added executor exceeds the limit.
                max = plan switch
                {
                    TariffPlan.Free => 3,
                    TariffPlan.FreeLance => 1,
                    TariffPlan.SaaSPlus => 50,
                    TariffPlan.SaaS => 5,
                    _ => 0
                };
            }

            return max;
        }

        /// <summary>
        /// Получение кол-ва исполнителей, которые назначены на сервисах хоть где-то
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static int GetCountOfExecutors(AlraNixDataContext dc)
        {
            // Distinct on UserId makes a user with several executor assignments count once.
            return dc.ServiceUserSimplyViews.Where(x => x.Role.TypeId == 1 && !x.IsArchive && !x.IsDeleted).Select(x => x.UserId).Distinct().Count();
        }

        /// <summary>
        /// Получение кол-ва неархивных пользователей с ролью исполнителя в системе
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static int GetSystemExecutorsCount(AlraNixDataContext dc)
        {
            // Counts executor-role users whether or not they are assigned to a service. The
            // new-user check in IsExecutorsCountExceeded relies on this count.
            return dc.Users.Count(x => x.Role.TypeId == 1 && !x.IsArchive);
        }

        /// <summary>
        /// Определяет, пользователь является исполнителем
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static bool IsUserAlreadyExecutor(AlraNixDataContext dc, int userId)
        {
            // Uses the same filter as GetCountOfExecutors, so true means the user is already
            // inside that count.
            return dc.ServiceUserSimplyViews.Any(x => x.UserId == userId && x.Role.TypeId == 1 && !x.IsArchive && !x.IsDeleted);
        }

        /// <summary>
        /// Like IsUserAlreadyExecutor, but archived rows also match. IsExecutorsCountExceeded uses
        /// it when a user comes back from the archive.
        /// </summary>
        public static bool IsArchiveUserAlreadyExecutor(AlraNixDataContext dc, int userId)
        {
            return dc.ServiceUserSimplyViews.Any(x => x.UserId == userId && x.Role.TypeId == 1 && !x.IsDeleted);
        }

        /// <summary>
        /// Получение доступных для данного тарифного плана ролей
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static IQueryable<Role> GetRolesForAdSynch(AlraNixDataContext dc)
        {
            var plan = Enum.Parse<TariffPlan>(ConfigurationHelper.AppSettings["tariffplan"], true);

            // This plan set differs from the limit checks. SaaSPlus and Professional get every
            // role, and all other plans get only roles with TypeId 2, sorted by SortOrder.
            if (plan == TariffPlan.SaaSPlus || plan == TariffPlan.Professional)
            {
                return dc.Roles.OrderBy(x => x.SortOrder);
            }

            return dc.Roles.Where(x => x.TypeId == 2).OrderBy(x => x.SortOrder);
        }
    }
}
