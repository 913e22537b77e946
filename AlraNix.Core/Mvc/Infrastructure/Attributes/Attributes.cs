using System;
using System.ComponentModel;

namespace AlraNix.Mvc.Infrastructure.Attributes
{
    /// <summary>
    /// Display name taken from the resources (class key, resource key); with HasDescription the
    /// description is the resource key + "Description".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DisplayFromResourceAttribute : DisplayNameAttribute
    {
        public DisplayFromResourceAttribute(string classKey, string resourceKey)
        {
            ClassKey = classKey;
            ResourceKey = resourceKey;
        }

        public string ClassKey { get; }
        public string ResourceKey { get; }
        public bool HasDescription { get; set; }

        public override string DisplayName => ResourceHelper.GeneralResource(ClassKey, ResourceKey);

        public string Description => HasDescription ? ResourceHelper.GeneralResource(ClassKey, ResourceKey + "Description") : null;
    }

    /// <summary>
    /// Marks a view model whose records only users in Role may edit.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EditorAttribute : Attribute
    {
        public string Role { get; set; }
    }
}

namespace AlraNix.Mvc.Infrastructure.Mvc
{
    /// <summary>
    /// Keys of the settings read at start-up.
    /// </summary>
    public enum SettingsInitKeys
    {
        init
    }
}
