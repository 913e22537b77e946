using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using AlraNix.Domain.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlraNix.Zabbix.ZabbixAPI
{
    /// <summary>JSON-RPC 2.0 client of the Zabbix API (api_jsonrpc.php), logged in with user.login.</summary>
    public class Connection
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _url;
        private string _auth;
        private int _id;

        public Connection(string url, string login, string password)
        {
            url = (url ?? "").TrimEnd('/');
            _url = url.EndsWith(".php") ? url : url + "/api_jsonrpc.php";
            _auth = Call("user.login", new JObject { ["username"] = login, ["password"] = password }, false).ToString();
        }

        public Connection(AssetZabbixProfile profile, out string error)
        {
            error = null;
            try { var c = new Connection(profile.ServerWithProtocol, profile.Login, profile.Password); _url = c._url; _auth = c._auth; }
            catch (Exception e) { error = e.Message; }
        }

        public JToken Call(string method, JObject parameters, bool auth = true)
        {
            var req = new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters, ["id"] = ++_id };
            if (auth) req["auth"] = _auth;
            using var resp = Http.PostAsync(_url, new StringContent(req.ToString(Formatting.None), Encoding.UTF8, "application/json-rpc")).GetAwaiter().GetResult();
            var res = JObject.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (res["error"] != null) throw new Exception($"Zabbix {method}: {res["error"]["message"]} {res["error"]["data"]}");
            return res["result"];
        }

        public List<T> Get<T>(string method, JObject parameters) => Call(method, parameters).ToObject<List<T>>();

        public List<Template> GetTemplates() => Get<Template>("template.get", new JObject { ["output"] = "extend" });
        public List<Host> GetHosts() => Get<Host>("host.get", new JObject { ["output"] = "extend" });
        public List<Host> GetHostById(int hostId) => Get<Host>("host.get", new JObject { ["output"] = "extend", ["hostids"] = hostId });
    }

    public class Template
    {
        public int templateid { get; set; }
        public string host { get; set; }
        public string name { get; set; }
        [JsonIgnore] public int Id => templateid;
    }

    public class Host
    {
        public int hostid { get; set; }
        public string host { get; set; }
        public string name { get; set; }
        public int status { get; set; }
    }

    public class Item
    {
        public int itemid { get; set; }
        public int hostid { get; set; }
        public string name { get; set; }
        public string key_ { get; set; }
        public int value_type { get; set; }
        public int status { get; set; }
        public long? lastclock { get; set; }
        public string lastvalue { get; set; }
    }

    public static class ZabbixExtensions
    {
        private static Connection Open(AssetZabbixProfile p) => new(p.ServerWithProtocol, p.Login, p.Password);

        public static List<Host> GetHosts(this Template t, AssetZabbixProfile p) =>
            Open(p).Get<Host>("host.get", new JObject { ["output"] = "extend", ["templateids"] = t.templateid });

        public static List<Template> GetTemplates(this Host h, AssetZabbixProfile p) =>
            Open(p).Get<Template>("template.get", new JObject { ["output"] = "extend", ["hostids"] = h.hostid });

        public static List<Item> GetItems(this Host h, AssetZabbixProfile p) =>
            Open(p).Get<Item>("item.get", new JObject { ["output"] = "extend", ["hostids"] = h.hostid });

        public static List<Item> GetItems(this Template t, AssetZabbixProfile p) =>
            Open(p).Get<Item>("item.get", new JObject { ["output"] = "extend", ["templateids"] = t.templateid });

        /// <summary>The last stored value of the item (history.get, newest first), or its lastvalue.</summary>
        public static string GetLastHistory(this Item i, AssetZabbixProfile p)
        {
            var rows = Open(p).Call("history.get", new JObject { ["output"] = "extend", ["history"] = i.value_type, ["itemids"] = i.itemid, ["sortfield"] = "clock", ["sortorder"] = "DESC", ["limit"] = 1 });
            return rows?.FirstOrDefault()?["value"]?.ToString() ?? i.lastvalue;
        }
    }
}
