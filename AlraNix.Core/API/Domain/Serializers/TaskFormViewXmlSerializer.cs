/*
 * Turns a TaskFormView into XML under a TaskForm root element. WriteStartObject opens the root,
 * WriteObjectContent writes the children, and WriteEndObject closes it, so the caller has to
 * invoke these three in that order for the output to be well formed. The content is written in a
 * fixed order: the Task members from a dynamic object, then settings and task type read by
 * reflection, then four lookup collections through XmlSerializerHelper, and finally the user's
 * rights on the task. Sections whose source value is null are left out rather than written as
 * empty. Reading XML back is not supported, and both read methods throw.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.ViewModels;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using ServiceView = AlraNix.API.Domain.Models.Views.ServiceView;
using TaskTypeFieldView = AlraNix.API.Domain.Models.Views.TaskTypeFieldView;
using TaskTypeView = AlraNix.API.Domain.Models.Views.TaskTypeView;
using UserView = AlraNix.API.Domain.Models.Views.UserView;

namespace AlraNix.API.Domain.Serializers
{
    /// <summary>
    /// Класс служат для сериализации объекта TaskFormView в XML-представление
    /// </summary>
    public class TaskFormViewXmlSerializer : XmlObjectSerializer
    {
        /// <summary>
        /// Метод используется для записи начального элемента объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            // This element stays open after the method returns, and WriteObjectContent writes its
            // children inside it.
            writer.WriteStartElement("TaskForm");
        }

        /// <summary>
        /// Метод используется для записи содержимого объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        /// <param name="graph">Граф объекта</param>
        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            // A graph of another type throws InvalidCastException here. A null graph passes the
            // cast and returns at once, which leaves an empty TaskForm element.
            var concreteGraph = (TaskFormView)graph;
            if (concreteGraph == null) { return; }

            // Keys listed here are written as CDATA instead of escaped text, so long or
            // markup-heavy text such as Description keeps its markup characters as written.
            var cstProperties = new string[] { "Description" };

            // Task must be an ExpandoObject at run time or this cast throws. Viewing it as a
            // dictionary lets each dynamic member be written without knowing its names in advance.
            var exTask = (IDictionary<string, object>)(ExpandoObject)concreteGraph.Task;

            // * Task
            writer.WriteStartElement("Task");
            // Each member becomes a child element named after its key, so each key must be a valid
            // XML name. For example, a member Id with value 5 gives an Id element whose text is
            // SanitizeXmlString("5"), and a null value gives an empty element.
            foreach (var taskProperty in exTask)
            {
                // * Зарезервированные 
                if (cstProperties.Contains(taskProperty.Key))
                {
                    writer.WriteStartElement(taskProperty.Key);

                    // Unlike the other branch, a null value is passed on to WriteCData as null
                    // instead of being turned into an empty string.
                    XmlHelper.WriteCData(writer, taskProperty.Value != null ? taskProperty.Value.ToString() : null);

                    writer.WriteEndElement();
                }
                else
                    writer.WriteElementString(taskProperty.Key, taskProperty.Value != null ?
                                  XmlHelper.SanitizeXmlString(taskProperty.Value.ToString()) : String.Empty);
            }
            writer.WriteEndElement();

            // * TaskTypeSettings
            var taskType = concreteGraph.TaskTypeSettings;
            // When the settings are null, no TaskTypeSettings element is written at all.
            if (taskType is not null)
            {
                writer.WriteStartElement("TaskTypeSettings");
                // The properties come from TaskTypeCommonSettigs itself, not from the runtime type
                // of taskType, so only members declared on or inherited by that type are written.
                foreach (var propertyTaskType in typeof(TaskTypeCommonSettigs).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    var name = propertyTaskType.Name;
                    // This property is left out of the output completely.
                    if (name == "ListOfSettingsValues")
                        continue;

                    var value = propertyTaskType.GetValue(taskType); 
                    writer.WriteElementString(name, value != null ? 
                        XmlHelper.SanitizeXmlString(value.ToString()) : String.Empty);
                }
                writer.WriteEndElement(); 
            }

            // * TaskType
            var taskTypeView = concreteGraph.TaskType;
            // No TaskType element is written when the view is null.
            if (taskTypeView != null)
            {
                writer.WriteStartElement("TaskType");
                // Every public property becomes a child element, except for the two skipped by
                // name and TaskTypeFields, which is written as a nested list.
                foreach (var propertyTaskType in typeof(TaskTypeView).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    var name = propertyTaskType.Name;

                    // * Зарезервированные 
                    if (name == "NameXml" || name == "DescriptionXml")
                        continue;
                    else if (name == "TaskTypeFields")
                    {
                        writer.WriteStartElement("TaskTypeFields");
                        // Each field is written as an element named TaskTypeFieldView. Any
                        // property whose value is exactly a List of TaskTypeComboBoxView is
                        // recursed into with the type arguments swapped, so a field holding two
                        // combo items gets a nested element with two TaskTypeComboBoxView
                        // children.
                        XmlSerializerHelper.WriteListOfType<TaskTypeFieldView, TaskTypeComboBoxView>(writer, taskTypeView.TaskTypeFields);
                        writer.WriteEndElement();
                    }
                    else
                    {
                        var value = propertyTaskType.GetValue(taskTypeView);
                        writer.WriteElementString(name, value != null ?
                            XmlHelper.SanitizeXmlString(value.ToString()) : String.Empty);
                    }
                }
                writer.WriteEndElement();
            }

            // * Users
            var users = concreteGraph.Users;
            // These four collections are skipped only when null. An empty list still produces its
            // wrapper element with no children.
            if (users != null)
                XmlSerializerHelper.WriteCollectionProperties<UserView>(writer, users, "Users", "User");

            // * Statuses
            var statuses = concreteGraph.Statuses;
            if (statuses != null)
                XmlSerializerHelper.WriteCollectionProperties<TaskStatusView>(writer, statuses, "Statuses", "Status");

            // * Services
            var services = concreteGraph.Services;
            if (services != null)
                XmlSerializerHelper.WriteCollectionProperties<ServiceView>(writer, services, "Services", "Service");

            // * Priorities
            var prioritys = concreteGraph.Priorities;
            if (prioritys != null)
                XmlSerializerHelper.WriteCollectionProperties<TaskPriorityView>(writer, prioritys, "Priorities", "Priority");

            // * UserTaskRights
            var userRights = concreteGraph.Rights;
            if (userRights != null)
            {
                writer.WriteStartElement("UserTaskRights");
                // Each public property of TaskRightsView falls into one of three groups:
                // collection-valued, dictionary-valued, or scalar.
                var propertiesUserTaskRights = typeof(TaskRightsView).GetProperties(BindingFlags.Instance | BindingFlags.Public);

                // These properties are written through WriteCollectionProperties with no item tag,
                // so each item element takes the name of the view type, for example
                // TaskStatusSimpleView under ToStatuses.
                var lstPropertiesCollection = new string[]
                {
                    "ToStatuses", "ToPriorities", "ToServiceStages", "StatusesWithAutoAssignUsers", "CategoriesWithAutoAssignUsers"
                };

                // These properties are flattened into string-to-string dictionaries, and each
                // entry is written as an Item element that carries key and value attributes.
                var lstPrpertiesDictionary = new string[] 
                {
                    "RemoveExecutors", "RemoveExpenses", "TaskTypeFields"
                };
                foreach (var property in propertiesUserTaskRights)
                {
                    var name = property.Name;
                    var value = property.GetValue(userRights);
                    
                    if (lstPropertiesCollection.Contains(name))
                    {
                        switch (name)
                        {
                            case "ToStatuses":
                                // Inside the switch, continue moves on to the next property, so a
                                // null collection writes nothing at all. A null scalar, by
                                // contrast, still produces an empty element.
                                if (userRights.ToStatuses is null) continue;
                                XmlSerializerHelper.WriteCollectionProperties<TaskStatusSimpleView>(writer, userRights.ToStatuses, "ToStatuses");
                                break;
                            case "ToPriorities":
                                if (userRights.ToPriorities is null) continue;
                                XmlSerializerHelper.WriteCollectionProperties<TaskPrioritySimpleView>(writer, userRights.ToPriorities, "ToPriorities");
                                break;
                            case "ToServiceStages":
                                if (userRights.ToServiceStages is null) continue;
                                XmlSerializerHelper.WriteCollectionProperties<ServiceStageSimpleView>(writer, userRights.ToServiceStages, "ToServiceStages");
                                break;
                            case "StatusesWithAutoAssignUsers":
                                if (userRights.StatusesWithAutoAssignUsers is null) continue;
                                XmlSerializerHelper.WriteCollectionProperties<AutoAssignsStatusChangeView>(writer, userRights.StatusesWithAutoAssignUsers, "StatusesWithAutoAssignUsers");
                                break;
                            case "CategoriesWithAutoAssignUsers":
                                if (userRights.CategoriesWithAutoAssignUsers is null) continue;
                                XmlSerializerHelper.WriteCollectionProperties<AutoAssignsTaskCreateView>(writer, userRights.CategoriesWithAutoAssignUsers, "CategoriesWithAutoAssignUsers");
                                break;
                            default:
                                continue;
                        }
                    }
                    else if (lstPrpertiesDictionary.Contains(name))
                    {
                        switch (name)
                        {
                            case "RemoveExecutors":
                                if (userRights.RemoveExecutors is null) continue;
                                // Keys are formatted with the invariant culture, so their text
                                // does not depend on the server's culture. Values use plain
                                // ToString, which follows the current culture.
                                XmlSerializerHelper.WriteDictionaryProperties(
                                    writer,
                                    (IDictionary<string, string>)
                                        userRights.RemoveExecutors.ToDictionary(
                                            i => i.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            i => i.Value.ToString()
                                        ),
                                    "RemoveExecutors",
                                    "Item"
                                );
                                break;
                            case "RemoveExpenses":
                                if (userRights.RemoveExpenses is null) continue;
                                XmlSerializerHelper.WriteDictionaryProperties(
                                    writer,
                                    (IDictionary<string, string>)
                                        userRights.RemoveExpenses.ToDictionary(
                                            i => i.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            i => i.Value.ToString()
                                        ),
                                    "RemoveExpenses",
                                    "Item"
                                );
                                break;
                            case "TaskTypeFields":
                                // The null check is written as an if followed by break instead of
                                // continue, but the result is the same: a null dictionary writes
                                // no element.
                                if (userRights.TaskTypeFields is not null)
                                {
                                    XmlSerializerHelper.WriteDictionaryProperties(
                                        writer,
                                        (IDictionary<string, string>)
                                            userRights.TaskTypeFields.ToDictionary(
                                                i => i.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                i => i.Value.ToString()
                                            ),
                                        "TaskTypeFields",
                                        "Item"
                                    );
                                }
                                break;
                            default:
                                continue;
                        }
                    }
                    else
                    {
                        // Any other property is written as a single element holding its sanitized
                        // ToString text. For example, a bool true gives the text "True", and null
                        // gives an empty element.
                        writer.WriteElementString(name, value != null ? XmlHelper.SanitizeXmlString(value.ToString()) : String.Empty);
                    }
                }

                // Closes the UserTaskRights element opened before the property loop.
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Метод используется для записи конечного элемента объекта
        /// </summary>
        /// <param name="writer">Экземпляр для создания XML-файла</param>
        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
            // Closes the TaskForm root element opened in WriteStartObject.
            writer.WriteEndElement();
        }

        /// <summary>
        /// Метод используется для декорирования объекта данными
        /// </summary>
        /// <param name="reader">Экземпляр для чтения XML-файла</param>
        /// <param name="verifyObjectName">Флаг, указывающий на проверку имени элемента</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            // Deserialization is not implemented, so any attempt to read a TaskForm through this
            // serializer fails here.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Метод используется для проверки текущего элемента
        /// </summary>
        /// <param name="reader">Экземпляр для чтения XML-файла</param>
        /// <exception cref="System.NotSupportedException"></exception>
        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            // This throws as well, so callers cannot use this serializer to test whether a reader
            // is positioned on a TaskForm element.
            throw new System.NotSupportedException();
        }
    }
}
