/*
 * Describes one grouping column of a task group report, and GroupResult holds one computed group:
 * its key, item count, items and nested subgroups. InitFromXml copies only the attributes that are
 * present. A missing attribute leaves its property unchanged, so a second call on a filled
 * instance overlays values rather than resetting them.
 */
using System.Collections.Generic;
using System.Xml;

namespace AlraNix.Domain.TaskGroupReport
{
    public class GroupColumn
    {
        #region Methods

        /// <summary>
        /// A null element throws on the first HasAttribute call.
        /// </summary>
        public void InitFromXml(XmlElement xe)
        {
            if (xe.HasAttribute("group-alias"))
                GroupAlias = xe.GetAttribute("group-alias");
            if (xe.HasAttribute("id"))
                Id = xe.GetAttribute("id");
            var title = xe.GetAttribute("title");
            if (xe.HasAttribute("title"))
                Title = title.StartsWith("#") ? ResourceHelper.GeneralResource(title.TrimStart('#')) : title;
            if (xe.HasAttribute("sort-alias"))
                SortAlias = xe.GetAttribute("sort-alias");
            if (xe.HasAttribute("tree"))
                IsTree = true;
            if (xe.HasAttribute("date"))
                IsDate = true;
            if (xe.HasAttribute("one-to-many"))
                IsOneToMany = true;
            if (xe.HasAttribute("path-alias"))
                PathAlias = xe.GetAttribute("path-alias");
            if (xe.HasAttribute("table-alias"))
                TableAlias = xe.GetAttribute("table-alias");
        }

        #endregion Methods

        #region Properties

        public string Id { get; set; }
        public string GroupAlias { get; set; }

        public string SortAlias { get; set; }
        public string Title { get; set; }
        public bool IsTree { get; set; }
        public string PathAlias { get; set; }
        public string TableAlias { get; set; }
        public bool IsDate { get; set; }
        public bool IsOneToMany { get; set; }

        #endregion Properties
    }

    public class GroupResult
    {
        public object Key { get; set; }

        public int Count { get; set; }

        public System.Collections.IEnumerable Items { get; set; }

        public IEnumerable<GroupResult> SubGroups { get; set; }
        public override string ToString()
        {
            // Key "Open" with Count 3 gives "Open (3)", and a null Key leaves just " (3)".
            return string.Format("{0} ({1})", Key, Count);
        }
    }
}
