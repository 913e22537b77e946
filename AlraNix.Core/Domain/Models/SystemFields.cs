/*
 * Keeps key/value settings in the SystemFields table, using the row keyed CurrentVersion as the
 * stored version. IsLastVersion compares that stored value with the revision taken from the
 * Common.Revision general resource, and UpdateVersion writes a new value back through the given
 * context.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models {

    [Table("SystemFields")]
    public class SystemFields : EntityBase, IEntity {
        public static string GetCurrentVersion(AlraNixDataContext dc) {
            var version = dc.SystemFields.FirstOrDefault(sf => sf.Key == "CurrentVersion");
            // A missing row reads as version "0".
            return version != null ? version.Value : "0";
        }

        public static bool IsLastVersion() {
            using (var dc = new AlraNixDataContext()) {
                return IsLastVersion(dc);
            }
        }

        public static bool IsLastVersion(AlraNixDataContext dc) {
            return GetCurrentVersion(dc) == GetLastRevision();
        }

        public static string GetLastRevision() {
            // Keeps only the text before the first space, so "3.2.7 beta" becomes "3.2.7".
            string version = ResourceHelper.GeneralResource("Common.Revision").Split(' ').First() ?? ResourceHelper.GeneralResource("Common.Revision");

            string[] versionParts = version.Split('.');
            // Cuts to major.minor, so "3.2.7" becomes "3.2"; a value without dots is returned
            // unchanged.
            if (versionParts.Length > 1) {
                version = string.Format("{0}.{1}", versionParts[0], versionParts[1]);
            }

            return version;
        }

        public static void UpdateVersion(AlraNixDataContext dc, string version) {
            var currVersion = dc.SystemFields.FirstOrDefault(sf => sf.Key == "CurrentVersion");
            if (currVersion != null) {
                currVersion.Value = version;
            }
            else {
                dc.SystemFields.Add(new SystemFields() { Key = "CurrentVersion", Value = version });
            }
            // Saves either the edited row or the new row.
            dc.SubmitChanges();
        }

        [Required]
        public string Key { get; set; }

        [Required]
        public string Value { get; set; }

        [Key]
        public int Id { get; set; }
    }
}
