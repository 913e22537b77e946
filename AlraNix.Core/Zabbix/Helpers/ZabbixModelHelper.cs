/*
 * Reads Zabbix templates, hosts and item data for an asset Zabbix profile and turns them into
 * software counts and a last-sync date. Each lookup opens its own Connection from the profile's
 * server, login and password, so calls share no connection. GetSoftware goes from the profile's
 * templates to their hosts and then to the item that matches the profile's software key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Zabbix.ZabbixAPI;
using AlraNix.Web.Toolkit;

namespace AlraNix.Zabbix.Helpers
{
    public static class ZabbixModelHelper
    {

        /// <summary>
        /// Returns an empty list when no profile has this id. A connection error throws an
        /// exception with a localized message instead of returning the error text.
        /// </summary>
        public static IEnumerable<Template> GetTemplates(int profileId)
        {
            using (var db = new AlraNixDataContext())
            {
                var profile = db.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
                if (profile == null)
                {
                    return new List<Template>();
                }

                string error;
                var conn = new Connection(profile, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new Exception(HtmlHelper.Resource("Asset.ZabbixError"));
                }

                return conn.GetTemplates();
            }
        }

        /// <summary>
        /// Fetches every template from the server and filters them locally. Returns null when no
        /// template has the id.
        /// </summary>
        public static Template GetTemplateById(AssetZabbixProfile profile, int templateId)
        {
            var conn = new Connection(profile.ServerWithProtocol, profile.Login, profile.Password);
            return conn.GetTemplates().FirstOrDefault(t => t.Id == templateId);
        }

        public static IEnumerable<Host> GetHosts(AssetZabbixProfile profile)
        {
            var conn = new Connection(profile.ServerWithProtocol, profile.Login, profile.Password);
            return conn.GetHosts();
        }

        public static Host GetHostById(AssetZabbixProfile profile, int hostId)
        {
            var conn = new Connection(profile.ServerWithProtocol, profile.Login, profile.Password);
            // Returns null when the server returns no host for the id.
            return conn.GetHostById(hostId).FirstOrDefault();
        }

        public static IDictionary<string, int> GetSoftware(AssetZabbixProfile profile)
        {
            var software = new List<string>();
            foreach (var assetZabbixProfileTemplate in profile.AssetZabbixProfileTemplates)
            {
                var tmpl = GetTemplateById(profile, assetZabbixProfileTemplate.TemplateId);
                if (tmpl == null)
                {
                    continue;
                }

                foreach (var host in tmpl.GetHosts(profile))
                {
                    // The item key is matched to the profile's software key by lowering both
                    // sides.
                    var item = host.GetItems(profile).FirstOrDefault(i => i.key_.ToLower() == profile.SoftwareKey.ToLower());
                    // Skips hosts that lack the item or whose item's lastclock parses to 0.
                    if (item == null || int.Parse(item.lastclock.ToString()) == 0)
                    {
                        continue;
                    }
                    
                    var rows = item.GetLastHistory(profile);
                    if (!string.IsNullOrEmpty(rows))
                    {
                        // The history value holds one entry per line, so empty lines are dropped
                        // and the rest are trimmed.
                        var splitedRows = rows.Split('\n').Where(h => !string.IsNullOrEmpty(h)).Select(h => h.Trim()).ToList();
                        software.AddRange(splitedRows);
                    }
                }
            }

            // Counts each exact, case-sensitive line across all hosts. For example, "Office" from
            // two hosts and "Zip" from one gives {Office: 2, Zip: 1}.
            return software.GroupBy(s => s).ToDictionary(key => key.Key, value => value.Count());
        }

        public static DateTime? GetLastZabbixSyncDate(IEnumerable<Item> items)
        {
            if (items == null || !items.Any())
            {
                return null;
            }
            // Takes the item with the highest lastclock that isn't null. Its clock is parsed as an
            // integer and converted as a Unix timestamp.
            var lastSync = items.OrderByDescending(x => x.lastclock).FirstOrDefault(x => x.lastclock != null);
            if (lastSync != null)
            {
                int integerValue = int.Parse(lastSync.lastclock.ToString());
                return FormatHelper.ConvertFromUnixTimestamp(integerValue);
            }

            return null;
        }
    }
}
