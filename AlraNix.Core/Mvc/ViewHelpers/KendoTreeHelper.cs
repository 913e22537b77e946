using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using AlraNix.Common;
using AlraNix.Domain.Models;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.ViewHelpers
{
    /// <summary>
    ///     Рекурсивно строит списки дерева категорий базы знаний с помощью препроцессора
    /// </summary>
    public static class KendoTreeHelper
    {
        /// <summary>
        ///     Объект, хранящий временную информацию, генерирующую атрибут тега
        /// </summary>
        private struct TagAttribute
        {
            /// <summary>
            ///     Имя атрибута
            /// </summary>
            public string Name { private get; set; }

            /// <summary>
            ///     Значение атрибута
            /// </summary>
            public string Value { private get; set; }

            /// <summary>
            ///     Сформированный текст
            /// </summary>
            /// <returns>Текст атрибута для страницы</returns>
            public override string ToString()
            {
                // Writes name="value" with Value exactly as given, so any free text must be
                // encoded by the caller.
                return $"{Name}={'"'}{Value}{'"'}";
            }
        }

        /// <summary>
        ///     Проверка на то, имеет ли текущий узел дочерние узлы для их учета в выводимом узле дерева
        /// </summary>
        /// <param name="node">node</param>
        /// <param name="isAdminMod">isAdminMod</param>
        /// <param name="visibleNodeIds">visibleNodeIds</param>
        /// <returns>True, если имеет, иначе - false</returns>
        private static bool CheckChildrens(ITreeNode node, bool isAdminMod, int[] visibleNodeIds)
        {
            // обрабатываем дочерние узлы, если они есть
            if (node.Children.Any())
            {
                // Returns true if any descendant is in visibleNodeIds, or, in admin mode, if there
                // is at least one child. The node itself is not checked. Children must be
                // non-null. visibleNodeIds is read before isAdminMod, so it must be non-null even
                // for admins.
                foreach (var child in node.Children)
                {
                    // нашли дочерний видимый узел - сообщаем об этом вызывающей функции
                    if (CheckChildrens(child, isAdminMod, visibleNodeIds))
                    {
                        return true;
                    }
                    // узел сам видим
                    if (visibleNodeIds.Contains(child.Id) || isAdminMod)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        ///     Создание отдельного элемента-узла для дерева базы знаний
        /// </summary>
        /// <param name="node">node</param>
        /// <param name="isAdminMod">isAdminMod</param>
        /// <param name="visibleNodeIds">visibleNodeIds</param>
        /// <param name="selectedNodeId">selectedNodeId</param>
        /// <param name="selectedNodePath">selectedNodePath</param>
        /// <param name="manualOrder">manualOrder</param>
        /// <param name="funcSort">funcSort</param>
        /// <returns>Сформированная разметка для узла</returns>
        public static string Node(ITreeNode node, bool isAdminMod, int[] visibleNodeIds, int selectedNodeId, int[] selectedNodePath, bool manualOrder = false, Func<IEnumerable<ITreeNode>, IEnumerable<ITreeNode>> funcSort = null)
        {
            // необходимо лишь проверить, не установлена ли текущая рейкурсия в одну из веток с видимыми потомками - в этом случае его тоже необходимо вывести в дерево
            var groups = CheckChildrens(node, isAdminMod, visibleNodeIds);

            // мы не в кругу администратора; узел не видим; видимых подчиненных - нет
            //может быть видимым подчиненным, если создали подчиненную в подраздении пользователя, но видимость ему не дали
            if (!isAdminMod && !visibleNodeIds.Contains(node.Id) && !groups)
            {
                return "";
            }

            // A node kept only because of its descendants gets data-visible="false".
            bool isVisible = (isAdminMod || visibleNodeIds.Contains(node.Id));

            StringBuilder sb = new StringBuilder();
            WriteBeginTag(sb, "li", new KendoTreeHelper.TagAttribute
            {
                Name = "id",
                Value = $"node_{node.Id}"
            }, new KendoTreeHelper.TagAttribute
            {
                Name = "class",
                Value = "node"
            }, new KendoTreeHelper.TagAttribute
            {
                Name = "data-id",
                Value = node.Id.ToString(CultureInfo.InvariantCulture)
            }, new KendoTreeHelper.TagAttribute
            {
                Name = "data-visible",
                Value = isVisible.ToString().ToLower()
            }, new KendoTreeHelper.TagAttribute
            {
                Name = "data-expanded",
                Value = selectedNodePath.Contains(node.Id).ToString().ToLower()
            }, new KendoTreeHelper.TagAttribute
            {
                Name = "aria-selected",
                Value = (selectedNodeId == node.Id).ToString().ToLower()
            });

            // The drag handle is added only in manual sort mode.
            if (manualOrder)
            {
                WriteTag(sb, "span", string.Empty, new KendoTreeHelper.TagAttribute
                {
                    Name = "class",
                    Value = "handle icon-move invisible"
                }, new KendoTreeHelper.TagAttribute
                {
                    Name = "title",
                    Value = ResourceHelper.GeneralResource("KB.SortHandlerTitle")
                });
            }
            WriteTag(sb, "span", string.Empty, new KendoTreeHelper.TagAttribute
            {
                Name = "class",
                Value = "k-sprite folder"
            });
            // The name is encoded and written as bare text directly inside the li.
            sb.Append(WebUtility.HtmlEncode(node.Name));

            // для роли администратора необходимо добавить ссылку на добавление подразделений
            if (isAdminMod || node.IsUserAdmin)
            {
                WriteTag(sb, "span", string.Empty, new KendoTreeHelper.TagAttribute
                {
                    Name = "class",
                    Value = "hover cm"
                }, new KendoTreeHelper.TagAttribute
                {
                    Name = "href",
                    Value = "#"
                });
            }

            // Children are rendered only when some descendant is visible. Each child is filtered
            // again by its own Node call, and funcSort is applied separately at every level.
            if (groups)
            {
                WriteBeginTag(sb, "ul");
                foreach (var child in funcSort != null ? funcSort(node.Children) : node.Children)
                {
                    sb.Append(Node(child, isAdminMod, visibleNodeIds, selectedNodeId, selectedNodePath, manualOrder, funcSort));
                }
                WriteEndTag(sb, "ul");
            }
            WriteEndTag(sb, "li");
            return sb.ToString();
        }

        /// <summary>
        ///     Формирует разметку для блока и устанавливает прочие свойства
        /// </summary>
        /// <param name="sb">Блок, содержащий текст HTML-разметки</param>
        /// <param name="tagName">Имя тега</param>
        /// <param name="innerHtml">Текст внутреннего HTML-кода</param>
        /// <param name="attributes">Свойства тега</param>
        private static void WriteTag(StringBuilder sb, string tagName, string innerHtml, params KendoTreeHelper.TagAttribute[] attributes)
        {
            KendoTreeHelper.WriteBeginTag(sb, tagName, attributes);
            sb.Append(innerHtml);
            KendoTreeHelper.WriteEndTag(sb, tagName);
        }

        /// <summary>
        ///     Начало тэга
        /// </summary>
        /// <param name="sb">Блок, содержащий текст HTML-разметки</param>
        /// <param name="tagName">Имя тега</param>
        /// <param name="attributes">Свойства тега</param>
        private static void WriteBeginTag(StringBuilder sb, string tagName, params KendoTreeHelper.TagAttribute[] attributes)
        {
            sb.Append($"<{tagName} ");
            if (attributes != null)
            {
                foreach (TagAttribute att in attributes)
                {
                    sb.Append(att.ToString());
                }
            }

            sb.Append(">");
        }

        /// <summary>
        ///     Конец тэга
        /// </summary>
        /// <param name="sb">Блок, содержащий текст HTML-разметки</param>
        /// <param name="tagName">Имя тэга</param>
        private static void WriteEndTag(StringBuilder sb, string tagName)
        {
            sb.Append($"</{tagName}>");
        }

        /// <summary>
        ///     Проверка на то, находится ли выводимый узел дерева в пути до текущего выбранного узла
        /// </summary>
        /// <param name="node">node</param>
        /// <param name="selectedNodePath">selectedNodePath</param>
        /// <returns>True, если находится, иначе - false</returns>
        private static bool IsExpandedNode(ITreeNode node, string selectedNodePath)
        {
            // проверяем, включен ли режим автоматического раскрытия базы знаний
            bool isAutoExpandKB = Settings.GetFromDatabase("AutoExpandKBTree").ToUpperInvariant() == "TRUE";
            // selectedNodePath is a "|"-separated list of ids. For "1|5|9|": node 1 matches
            // StartsWith and node 5 matches "|5|", but node 9 is last (EndsWith "|9|") and is not
            // expanded. The non-short-circuit | makes the auto-expand setting expand every node.
            return (!selectedNodePath.EndsWith($"|{node.Id}|") &&
                    (selectedNodePath.IndexOf($"|{node.Id}|", StringComparison.Ordinal) > -1 ||
                     selectedNodePath.StartsWith($"{node.Id}|")))
                   // включен ли режим раскрытия дерева базы знаний
                   | isAutoExpandKB;
        }
    }
}
