/*
 * Part of UserService that maps a user's phones to view models and adjusts a user filter for
 * callers without the version 1 user-list feature.
 */
using System.Linq;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;


namespace AlraNix.API.Domain.Services
{
    public partial class UserService : BaseService, IUserService
    {
        #region public

        #region public IUserService Members

        #endregion

        #endregion

        #region private

        #region private static Methods

        UserPhoneView[] GetUserPhoneList(User user)
        {
            // Builds one view per phone, in the order of user.Phones. A null IsMain or IsMobile
            // becomes false, so a phone with IsMain unset never counts as main.
            return user.Phones.Select(x => new UserPhoneView
            {
                Id = x.Id,
                Phone = x.Phone,
                IsMain = x.IsMain ?? false,
                IsMobile = x.IsMobile ?? false
            }).ToArray();
        }

        /// <summary>
        /// RU: Устанавливает версию фильтра
        /// EN: Sets a filter version
        /// </summary>
        void SetFilterVersion(UserFilter filter, IAlraNixIdentity identity)
        {
            // Version 1 callers return here with the filter untouched, keeping any Deleted value
            // they set. All other callers fall through and have Deleted forced to false.
            if (identity.IsVer1Enable(FeaturesFilter.FeatureVer1UserList))
                return;

            #region Backward compatibility of the REST service for version 0

            // ВНИМАНИЕ!!! 
            // В ВЕРСИИ 0.0.0 ДОЛЖНЫ ОТОБРАЖАТЬСЯ ТОЛЬКО АКТИВНЫЕ ПОЛЬЗОВАТЕЛИ !!!!

            filter.Deleted = false;

            #endregion
        }

        #endregion

        #endregion
    }
}
