/*
 * Limits Json.NET serialization to a whitelist of property names, gathered by walking a type's
 * hierarchy up to, but not into, a given base type. Castle DynamicProxy types are first mapped
 * back to their base type. Properties carrying EF mapping attributes, properties lacking a getter
 * or setter, and collections of entity types are left out. With withXml off, an Xml-suffixed
 * property is listed under its base name when a sibling with that name exists.
 */
using Castle.DynamicProxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Linq.Dynamic.Core;

namespace AlraNix.Domain.Helpers
{
	public class DerivedClassContractResolver : DefaultContractResolver
	{
		private Type _stopAtBaseType;
		private bool _withXml;

		public DerivedClassContractResolver(Type stopAtBaseType, bool withXml = true)
		{
			_stopAtBaseType = stopAtBaseType;
			_withXml = withXml;
        }

		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
		{
			Type originalType = GetOriginalType(type);
			// Base properties come from the actual runtime type, but the whitelist comes from the
			// unwrapped type; matching compares each property's JSON name against CLR property
			// names.
			IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);
			List<string> includedProperties = GetPropertyNames(originalType, _stopAtBaseType, _withXml);
			return properties.Where(p => includedProperties.Contains(p.PropertyName)).ToList();
		}

		private Type GetOriginalType(Type type)
		{
			Type originalType = type;
			// A proxy type is replaced by its base type, which for a class proxy is the wrapped
			// class.
			if (typeof(IProxyTargetAccessor).IsAssignableFrom(type))
			{
				originalType = type.BaseType ?? type;
			}
			return originalType;
		}

        public static List<string> GetPropertyNames(Type type, Type stopAtBaseType, bool withXml)
        {
            var result = new List<string>();

            if (type == null || type == typeof(XElement))
            {
                return result;
            }

            var currentType = type;

            // A do-while, so the starting type is always scanned even if it equals stopAtBaseType.
            // DeclaredOnly limits each level to its own properties, and because a name already
            // listed is skipped, the most derived declaration wins.
            do
            {
                var properties = currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

                foreach (var property in properties)
                {
                    // NotMapped properties are kept only when withXml is off and they are strings.
                    if ((property.GetCustomAttributes(typeof(NotMappedAttribute), true).Length == 0
                            || (!withXml && property.PropertyType == typeof(string))) &&
                        property.GetCustomAttributes(typeof(TableAttribute), true).Length == 0 &&
                        property.GetCustomAttributes(typeof(InversePropertyAttribute), true).Length == 0 &&
                        property.GetCustomAttributes(typeof(ForeignKeyAttribute), true).Length == 0 &&
                        property.SetMethod != null && property.GetMethod != null &&
                        !result.Contains(property.Name) &&
                        !typeof(IProxyTargetAccessor).IsAssignableFrom(property.PropertyType) &&
                        property.PropertyType != stopAtBaseType)
                    {
                        // Skips ICollection<T> properties whose element type derives directly from
                        // EntityBase; types deriving from it further down are not caught by this
                        // check.
                        if(property.PropertyType.Name == "ICollection`1")
                        {
                            if ((property.PropertyType.GenericTypeArguments?.Length ?? 0) > 0 && 
                                property.PropertyType.GenericTypeArguments[0].BaseType == typeof(Models.Base.EntityBase))
                            {
                                continue;
                            }
                        }

                        var propertyName = property.Name;

                        if (!withXml)
                        {
                            if (propertyName.EndsWith("Xml") || propertyName.EndsWith("XmlMapped"))
                            {
                                // For example "SettingsXmlMapped" and "SettingsXml" both become
                                // "Settings". That name is used only if a property of that name is
                                // declared on the same level and is not yet listed; otherwise the
                                // original name is kept.
                                propertyName = property.Name.Replace("XmlMapped", "").Replace("Xml", "");
                                if (!result.Contains(propertyName) && properties.Any(s => s.Name == propertyName))
                                {
                                    result.Add(propertyName);
                                }
                                else
                                {
                                    result.Add(property.Name);
                                }

                                continue;
                            }
                        }

                        result.Add(propertyName);
                    }
                }

                currentType = currentType.BaseType;

            } while (currentType != null && currentType != stopAtBaseType);

            return result;
        }
	}

}
