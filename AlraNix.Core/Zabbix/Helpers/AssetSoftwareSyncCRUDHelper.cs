using AlraNix.Domain.Models;
using System;
using System.Linq;

namespace AlraNix.Zabbix.Helpers
{
    /// <summary>
    /// Keeps one asset per profile software marked as an asset (Asset.SoftwareId), in the asset type
    /// "Программное обеспечение" / "Software".
    /// </summary>
    public class AssetSoftwareSyncCRUDHelper
    {
        private readonly AssetZabbixProfile _profile;
        private readonly string _connectionString;

        public AssetSoftwareSyncCRUDHelper(AssetZabbixProfile profile, string connectionString)
        {
            _profile = profile;
            _connectionString = connectionString;
        }

        private static AssetType SoftwareType(AlraNixDataContext dc) =>
            dc.AssetTypes.FirstOrDefault(t => !t.IsArchive && (t.Name == "Программное обеспечение" || t.Name == "Software"));

        public void Create()
        {
            using var dc = new AlraNixDataContext(_connectionString);
            var type = SoftwareType(dc);
            if (type == null) return;
            var soft = dc.AssetZabbixProfileSoftwares.Where(s => s.ProfileId == _profile.Id && s.IsAsset == true && !s.IsGroup
                && !dc.Assets.Any(a => a.SoftwareId == s.Id)).ToList();
            foreach (var s in soft)
            {
                var asset = new Asset { AssetType = type, SoftwareId = s.Id, Created = DateTime.Now, Changed = DateTime.Now, LastSyncDate = DateTime.Now, Name = s.Name ?? s.ZabbixName };
                asset.SearchString = asset.Name;
                // The asset lists read the path (Breadcrumbs) of every asset; a software asset has no parent.
                asset.Breadcrumbs = asset.Name;
                dc.Assets.InsertOnSubmit(asset);
            }
            if (dc.GetChangeSet().Inserts.Count > 0) dc.SubmitChanges();
        }

        public void Update()
        {
            using var dc = new AlraNixDataContext(_connectionString);
            var pairs = (from a in dc.Assets join s in dc.AssetZabbixProfileSoftwares on a.SoftwareId equals s.Id
                         where s.ProfileId == _profile.Id && s.IsAsset == true select new { a, s }).ToList();
            foreach (var p in pairs.Where(p => p.a.Name != (p.s.Name ?? p.s.ZabbixName)))
            {
                p.a.Name = p.s.Name ?? p.s.ZabbixName;
                p.a.Breadcrumbs = p.a.Name;
                p.a.Changed = p.a.LastSyncDate = DateTime.Now;
            }
            if (dc.GetChangeSet().Updates.Count > 0) dc.SubmitChanges();
        }

        public void Delete()
        {
            using var dc = new AlraNixDataContext(_connectionString);
            var gone = dc.Assets.Where(a => a.SoftwareId != null && !dc.AssetZabbixProfileSoftwares.Any(s => s.Id == a.SoftwareId)).ToList();
            if (_profile.ArchiveAsset) gone.ForEach(a => a.IsArchive = true);
            else dc.Assets.DeleteAllOnSubmit(gone);
            if (gone.Count > 0) dc.SubmitChanges();
        }
    }
}
