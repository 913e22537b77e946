/*
 * Reads and filters assets and records notifications when an asset's owner changes. GetAll builds
 * a deferred query: it can limit results to assets under a service's linked assets, then narrows
 * them with Search and sorts them. The query runs only when the caller enumerates it.
 * GetAllChildAssets walks Parent links recursively, and IsBindingToSelf uses that walk.
 * ProcessNotification picks the recipients, adds one Notification per recipient and saves through
 * the given context.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace AlraNix.Domain.Services
{
    public class AssetService : IAssetService
    {
        /// <summary>
        /// Получить все активы
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="serviceId"> Id -1 , если не nullable</param>
        /// <returns></returns>
        public IQueryable<Asset> GetAll(AlraNixDataContext dc,int serviceId = -1, string search = null)
        {
            IQueryable<Asset> gets;
            // Any serviceId of zero or less, including the default -1, means no service filter.
            if (serviceId> 0)
            {
                // Keeps non-archived assets whose Path holds one of the service's linked asset ids
                // as its first segment or as a middle one; for linked id 12, Path "12|30|" matches
                // the first pattern and "7|12|" the second.
                gets = dc.Assets.Where(x => !x.IsArchive && dc.ServiceAssets.Where(a => a.ServiceId == serviceId).Select(a => a.AssetId)
                    .Any(a => EF.Functions.ILike(x.Path, a + "|%") || EF.Functions.ILike(x.Path, "%|" + a + "|%")));
            }
            else
            {
                gets = dc.Assets.Select(c => c);
            }

            gets = Search(gets, search);
            // Highest Id first, applied after the search filter.
            gets = gets.OrderByDescending(q => q.Id);
           
            return gets;
        }
  
        /// <summary>
        /// Получить актив по ИД
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public Asset Get(AlraNixDataContext dc, int id)
        {
            return dc.Assets.FirstOrDefault(a => a.Id == id);
        }

        /// <summary>
        /// строка поиска 
        /// </summary>
        /// <param name="query"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        protected IQueryable<Asset> Search(IQueryable<Asset> query, string search)
        {
            if (!string.IsNullOrEmpty(search))
            {
                // The helper's predicate for Asset gets extra OR-clauses on DataMapped, on Id,
                // and, only when the owner has a company, on the company name and the owner name.
                // @0 is bound to the lowercased search text, so the lowercased clauses ignore
                // case. A null or empty search leaves the query unchanged.
                string predicate = LINQHelper.GenerateSearchString(typeof(Models.Asset), null);
                predicate += "||Convert.ToString(DataMapped).ToLower().Contains(@0)||Convert.ToString(Id).Contains(@0)||(Owner.Company!=null&&(Owner.Company.Name.ToLower().Contains(@0)||Owner.Name.ToLower().Contains(@0)))";
                query = query.Where(predicate, search.ToLower());
            }

            return query;
        }
        /// <summary>
        /// True when selectedAsset appears at any depth below currentAsset, compared by Id.
        /// </summary>
        public bool IsBindingToSelf(AlraNixDataContext dc,Asset currentAsset, Asset selectedAsset)
        {
            var childAssets = new List<Asset>();
            childAssets.AddRange(GetAllChildAssets(dc,currentAsset));
            if (childAssets.Any(cp => cp.Id == selectedAsset.Id))
                return true;
            return false;
        }
        /// <summary>
        /// Collects direct children first, then appends each child's own subtree in turn, running
        /// one query per visited asset; children are matched against the Parent navigation.
        /// </summary>
        public List<Asset> GetAllChildAssets(AlraNixDataContext dc, Asset asset)
        {
            var result = new List<Asset>();
            var children = dc.Assets.Where(t => t.Parent == asset);
            result.AddRange(children);
            if (children.Any())
            {
                foreach (var x in children)
                {
                    result.AddRange(GetAllChildAssets(dc, x));
                }
            }
            return result;

        }

        public void ProcessNotification(AlraNixDataContext dc, Asset asset, int? oldOwnerId)
        {
            if (asset == null)
            {
                return;
            }

            // The editor is never notified: the current owner is added unless they made the edit,
            // and the previous owner only when ownership changed. Example: owner 7, old owner 3,
            // editor 7 gives [3]; owner 7, old owner 7, editor 5 gives [7].
            List<int> Ids = new List<int>();

            if (asset.OwnerId != null) //владелец не null
            {
                if (asset.OwnerId != asset.EditorId) //Если владелец не тот же кто и редактировал карточку
                {
                    Ids.Add(asset.OwnerId.Value); //Добавить нового владельца
                }
            }

            if (oldOwnerId != null)
            {
                if (asset.OwnerId != oldOwnerId) //Если владелец отличается от предыдущего пользователя
                {
                    if (oldOwnerId != asset.EditorId) //Если владелец не тот же кто и редактировал карточку
                    {
                        Ids.Add(oldOwnerId.Value); //Добавить старого владельца
                    }
                }
            }

            var notificationRecipients = dc.Users.Where(s => Ids.Contains(s.Id)).ToList(); //ПОлучить емайлы/имена получателей

            foreach (User recipient in notificationRecipients)
            {
                var notifAsset = new AlraNix.Domain.Notifications.NotificationAssetMail(dc, asset, oldOwnerId, recipient);
                // No row is stored when the built mail has an empty Recipient or Subject; stored
                // rows start unsent, with SentDate null.
                if (!string.IsNullOrEmpty(notifAsset.Recipient) && !string.IsNullOrEmpty(notifAsset.Subject))
                {
                    var review = new Models.Notification
                    {
                        Recipient = notifAsset.Recipient,
                        Subject = notifAsset.Subject,
                        Body = notifAsset.Body,
                        DeadlineDate = null,
                        SentDate = null,
                        TaskId = null,
                        InsertDate = DateTime.Now,
                        ReactionDate = null
                    };
                    dc.Notifications.Add(review);
                }
            }
            dc.SubmitChanges();
        }

    }
}
