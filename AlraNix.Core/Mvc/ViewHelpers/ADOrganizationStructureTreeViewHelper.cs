/*
 * Builds HTML list items for an Active Directory organization tree, one node at a time, as plain
 * strings. One Node overload renders a single user entry. The other renders a department and calls
 * itself for each child, so the returned string holds the whole nested subtree. ViewMode decides
 * which controls are emitted and which departments are left out. Every element is written through
 * WriteBeginTag, WriteTag and WriteEndTag on a shared StringBuilder, so each opening call must be
 * matched by a closing call in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Mvc.ViewHelpers
{
    /// <summary>
    ///     Рекурсивно строит списки структуры организации атрибутов с помощью препроцессора
    /// </summary>
    public static class ADOrganizationStructureTreeViewHelper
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
                // Produces one attribute as name="value", with the value written exactly as given
                // inside double quotes; for example Name "class" and Value "tn" give class="tn".
                return $"{Name}={'"'}{Value}{'"'}";
            }
        }

        /// <summary>
        ///     Перечисление, содержащее режимы видов генерации дерева структуры организации
        /// </summary>
        public enum ViewMode
        {
            /// <summary>
            /// In DepartmentsSynchronization a department gets a toggle link and a plus/minus icon.
            /// In DepartmentsWithUsers excluded departments are dropped and a show-employees button
            /// is added.
            /// </summary>
            DepartmentsSynchronization = 1,// синхронизация подразделений
            DepartmentsWithUsers = 2       // список подразделений с пользователями
        }

        /// <summary>
        ///     Создание отдельного элемента-пользователя для дерева структуры организации для АД
        /// </summary>
        /// <param name="node">Узел, информация о котором выводится на страницу</param>
        /// <param name="profile">Профиль синхронизации</param>
        /// <returns>Сформированная разметка для узла</returns>
        public static string Node(ADDepartmentUser node, ADSyncProfile profile)
        {
            StringBuilder sb = new StringBuilder();
            // The li id is "node_" followed by the user's Guid, the same pattern the department
            // overload uses.
            WriteBeginTag(sb, "li", new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "id",
                Value = $"node_{node.Guid}"
            }, new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "tn"
            });
            
            WriteBeginTag(sb, "div",  new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "node"
            });
            
            // The first anchor holds only a fixed placeholder image used as the node icon.
            WriteBeginTag(sb, "a",  new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "nodeicon"
            });
            
            WriteTag(sb, "img", "",  new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "icon16"
            }, new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "src",
                Value = "img/_.gif"
            });

            WriteEndTag(sb, "a");
            
            // The click handler gets the Guid as a quoted JavaScript string and profile.Id as a
            // bare value, so profile must not be null.
            WriteBeginTag(sb, "a", new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "link"
            }, new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "nodeid",
                Value = node.Guid.ToString()
            }, new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "onclick",
                Value = $"chooseEmployee('{node.Guid}',{profile.Id})"
            });
           
            // The user name is HTML-encoded here because WriteTag appends its inner text as raw
            // markup.
            WriteTag(sb, "span", WebUtility.HtmlEncode(node.Name), new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "normal"
            });
            // Closes the link, the node div and the li, in reverse order of opening.
            WriteEndTag(sb, "a");
            WriteEndTag(sb, "div");
            WriteEndTag(sb, "li");
            return sb.ToString();
        }

        /// <summary>
        ///     Создание отдельного элемента-узла для дерева структуры организации для АД
        /// </summary>
        /// <param name="node">Узел, информация о котором выводится на страницу</param>
        /// <param name="excludedGroups">Список id исключенных из синхронизации подразделений</param>
        /// <param name="viewMode">Режим создания дерева для страницы</param>
        /// <param name="profile">Профиль синхронизации</param>
        /// <param name="companyName">Имя, выводимое вместо имени узла</param>
        /// <returns>Сформированная разметка для узла</returns>
        public static string Node(ADDepartment node, List<Guid> excludedGroups, ViewMode viewMode, ADSyncProfile profile, string companyName)
        {
            // In DepartmentsWithUsers mode an excluded department returns an empty string. The
            // recursion happens only inside this call, so its whole subtree disappears as well.
            // excludedGroups must not be null in either mode, because it is also read when the
            // icon is chosen.
            if (viewMode == ViewMode.DepartmentsWithUsers && excludedGroups.Contains(node.Guid))
            {
                return string.Empty;
            }

            // содержит ли текущий элемент дочерние элементы
            bool hasChildren = node.Children != null && node.Children.Any();
            StringBuilder sb = new StringBuilder();

            // исключаем список организаций для исключения для страницы списка подразделений с пользователями
            if (node.ForExclude && viewMode == ViewMode.DepartmentsWithUsers)
            {
                // Departments flagged ForExclude are also dropped, subtree included, but only in
                // DepartmentsWithUsers mode. In synchronization mode they are rendered with a hint
                // instead.
                return "";
            }  
            

            // Opens the li that is closed at the very end, after any children.
            WriteBeginTag(sb, "li", new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "id",
                Value = $"node_{node.Guid}"
            }, new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "tn"
            });

            // Opens the node div closed after the optional exclusion hint, before the children
            // container.
            WriteBeginTag(sb, "div",  new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "node"
            });
            // исключение из синхронизации
            if (viewMode == ViewMode.DepartmentsSynchronization)
            {
                // In synchronization mode this anchor stays open until after the hidden employees
                // div, so it wraps the icon, the name and that div. The type attribute is
                // GroupType in invariant culture, or "_" when GroupType is null.
                WriteBeginTag(sb, "a",  new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "href",
                    Value = "#"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = $"link {""}"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "nodeid",
                    Value = node.Guid.ToString()
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "type",
                    Value = node.GroupType.HasValue ? node.GroupType.Value.ToString(CultureInfo.InvariantCulture) : "_"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "onclick",
                    Value = "return synctoggle($(this))"
                });
            }

            // нужно ли выводить иконку выделения
            if (viewMode == ViewMode.DepartmentsSynchronization)
            {
                // The icon shows the current state: plus.png when the Guid is not in
                // excludedGroups, minus.png when it is.
                WriteTag(sb, "img", "", new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "icon10"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "src",
                    Value = !excludedGroups.Contains(node.Guid) ? "img/plus.png" : "img/minus.png"
                });
            }

            // A non-empty companyName replaces the department name. Recursive calls pass null, so
            // only the root node can show it. The chosen text is HTML-encoded.
            WriteTag(sb, "span", WebUtility.HtmlEncode(string.IsNullOrEmpty(companyName) ? node.Name : companyName), new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = "normal"
            });
            // нужно ли добавлять кнопки просмотра пользователей
            if (viewMode == ViewMode.DepartmentsWithUsers)
            {
                // The button text is raw markup: non-breaking spaces and a down-arrow entity
                // around a localized string. The click handler receives the Guid and profile.Id.
                WriteTag(sb, "a", $"&#160;&darr;&#160;{ResourceHelper.GeneralResource("Ad.ShowEmployees")}", new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "href",
                    Value = "#"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "button"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "onclick",
                    Value = $"return toggleADUsers($(this), '{node.Guid}', {profile.Id})"
                });
            }

            // This container, with id "departmentemployees" plus the Guid, is always written empty
            // and with the hidden class, in both modes.
            WriteBeginTag(sb, "div",  new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "id",
                Value = $"departmentemployees{node.Guid}"
            }, new ADOrganizationStructureTreeViewHelper.TagAttribute
            {
                Name = "class",
                Value = $"hidden normal"
            });
            WriteEndTag(sb, "div");

            // Closes the anchor opened for synchronization mode. This condition must stay
            // identical to the one that opened it, or the markup becomes unbalanced.
            if (viewMode == ViewMode.DepartmentsSynchronization)
            {
                WriteEndTag(sb, "a");
            }

            // Departments marked ForExclude get a label, a "[?]" link and a hidden popup. The
            // link's mouseover and mouseout show and hide the div.adhint whose nodeid equals this
            // Guid, which is the popup written just below.
            if (viewMode == ViewMode.DepartmentsSynchronization && node.ForExclude)
            {
                WriteTag(sb, "span", ResourceHelper.GeneralResource("Ad.DGForExclude"), new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "small"
                });

                WriteTag(sb, "a", " [?]", new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "href",
                    Value = "#"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "onclick",
                    Value = "return false;"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "onmouseover",
                    Value = $"$('div.adhint[nodeid={node.Guid}]').show();"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "onmouseout",
                    Value = $"$('div.adhint[nodeid={node.Guid}]').hide();"
                });
                // The popup wrapper carries the same nodeid and type attributes as the toggle
                // link, so the hover selector can find it.
                WriteBeginTag(sb, "div", new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "adhint popupwrapper indent20 hidden"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "nodeid",
                    Value = node.Guid.ToString()
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "type",
                    Value = node.GroupType.HasValue ? node.GroupType.Value.ToString(CultureInfo.InvariantCulture) : "_"
                });
                WriteBeginTag(sb, "div", new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "popup"
                });
                WriteTag(sb, "div", ResourceHelper.GeneralResource("Ad.DGHint"), new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "details"
                });
                // Closes the popup div and then the adhint wrapper.
                WriteEndTag(sb, "div");
                WriteEndTag(sb, "div");
            }
            // Closes the node div. Children are placed after it, still inside the li.
            WriteEndTag(sb, "div");

            // The children container is emitted only when Children is non-null and non-empty, and
            // it is always shown expanded.
            if (hasChildren)
            {
                WriteBeginTag(sb, "div",  new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "children"
                }, new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "style",
                    Value = $"display: {"block"}"
                });

                WriteBeginTag(sb, "ul", new ADOrganizationStructureTreeViewHelper.TagAttribute
                {
                    Name = "class",
                    Value = "tree"
                });
                foreach(var child in node.Children)
                {
                    // Children skipped in DepartmentsWithUsers mode contribute empty strings. If
                    // all of them are skipped, the ul is still written, with nothing inside.
                    sb.Append(Node(child, excludedGroups, viewMode, profile, null));
                }
                WriteEndTag(sb, "ul");
                WriteEndTag(sb, "div");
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
        private static void WriteTag(StringBuilder sb, string tagName, string innerHtml, params ADOrganizationStructureTreeViewHelper.TagAttribute[] attributes)
        {
            // Writes the opening tag, appends innerHtml without encoding, then closes the tag.
            // Callers that pass user text must encode it first.
            ADOrganizationStructureTreeViewHelper.WriteBeginTag(sb, tagName, attributes);
            sb.Append(innerHtml);
            ADOrganizationStructureTreeViewHelper.WriteEndTag(sb, tagName);
        }

        /// <summary>
        ///     Начало тэга
        /// </summary>
        /// <param name="sb">Блок, содержащий текст HTML-разметки</param>
        /// <param name="tagName">Имя тега</param>
        /// <param name="attributes">Свойства тега</param>
        private static void WriteBeginTag(StringBuilder sb, string tagName, params ADOrganizationStructureTreeViewHelper.TagAttribute[] attributes)
        {
            // Writes "<" and the tag name plus a space, then each attribute's text, then ">". With
            // no attributes the result is "<tag >".
            sb.Append($"<{tagName} ");
            // A params call with no arguments gives an empty array, and an explicit null is
            // skipped, so both produce a bare tag.
            if (attributes != null)
            {
                foreach (ADOrganizationStructureTreeViewHelper.TagAttribute att in attributes)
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
            // Writes only the closing tag. Pairing it with the matching WriteBeginTag is up to the
            // caller.
            sb.Append($"</{tagName}>");
        }
    }
}
