/*
 * Reads and creates asset link type records through the data context, mapping each entity to a
 * view object. GetAll loads every row ordered by SortOrder, then maps them. Create fills a new
 * entity from a dynamic edit, submits it, and calls GetAll again to return the saved row's view.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace AlraNix.API.Domain.Services
{
    public class AssetLinkTypeService : BaseService, IAssetLinkTypeService
    {
        public List<AssetLinkTypeView> GetAll(AlraNixDataContext dc)
        {
            // ToList runs the ordered query first, so the mapping to views happens in memory.
            var list = dc.AssetLinkTypes.OrderBy(x => x.SortOrder).ToList().Select(f => new AssetLinkTypeView
            {
                Id = f.Id,
                Description = f.Description,
                Image16 = f.Image16,
                IsArchive = f.IsArchive,
                IsLocked = f.IsLocked,
                LinkKeyId = f.LinkKeyId,
                Name = f.Name,
                SortOrder = f.SortOrder,
                TypeId = f.TypeId,
            });
            return list.ToList();
        }

        public AssetLinkTypeView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, dynamic edit)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            var entity = new AssetLinkType();

            try
            {
                entity.Name = edit.Name;
                entity.Description = edit.Description;
                entity.Image16 = edit.Image16;
                // LinkKeyId is set to 1 whatever the edit holds.
                entity.LinkKeyId = 1;
                entity.IsArchive = edit.IsArchive;
                // A TypeId that converts to null is stored as 0.
                entity.TypeId = ObjectHelpers.DynamicToNullableInt32(edit.TypeId) ?? 0;

                dc.AssetLinkTypes.Add(entity);
                dc.SubmitChanges();

                // Searches every type for the new entity's Id and returns null if none matches.
                return GetAll(dc).FirstOrDefault(s => s.Id == entity.Id);
            }
            catch (Exception e)
            {
                // Any failure is rethrown with only its message text, without the caught exception
                // attached as the inner exception.
                throw new Exception("Возникла ошибка при создании связи. Причина: " + e.Message);
            }
        }
    }
}
