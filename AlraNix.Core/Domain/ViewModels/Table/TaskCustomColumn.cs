/*
 * A table column bound to a task type's custom field. MergedFields maps task type ids to field ids
 * and their FieldType, and every constructor starts it as an empty dictionary. GetXmlMergedColumns
 * serializes that map to XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels.Table
{
    public class TaskCustomColumn : AlraNix.Common.Table.Column
    {
        public IDictionary<int, Dictionary<int, FieldType>> MergedFields { get; set; }

        public int TaskTypeId { get; set; }
        public int TaskTypeFieldId { get; set; }
        public FieldType FieldType { get; set; }

        public TaskCustomColumn()
            : base()
        {
            MergedFields = new Dictionary<int, Dictionary<int, FieldType>>();
        }
        public TaskCustomColumn(string alias, string title, string format, int width, int typeId)
            : base(alias, title, format, width)
        {
            TaskTypeId = typeId;
            MergedFields = new Dictionary<int, Dictionary<int, FieldType>>();
        }

        public TaskCustomColumn(string alias, string title, int width, int typeId)
            : base(alias, title, "{@" + alias + "}", width)
        {
            TaskTypeId = typeId;
            MergedFields = new Dictionary<int, Dictionary<int, FieldType>>();
        }


        /// <summary>
        /// Makes one TaskType element per task type, with its id attribute, holding one
        /// TaskTypeField per field id with a numeric dataTypeId. Entry {5: {12: a FieldType of
        /// value 3}} gives Root &gt; TaskType id="5" &gt; TaskTypeField dataTypeId="3" with text
        /// 12. An empty map gives an empty Root.
        /// </summary>
        public XElement GetXmlMergedColumns()
            => new XElement("Root",
                MergedFields.Select(x =>
                {
                    var taskType = new XElement("TaskType",
                        x.Value.Select(v =>
                        {
                            var field = new XElement("TaskTypeField", v.Key);
                            field.SetAttributeValue("dataTypeId", (int)v.Value);
                            return field;
                        }));
                    taskType.SetAttributeValue("id", x.Key);
                    return taskType;
                }));
    }
}
