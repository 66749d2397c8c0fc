using System;
using System.ComponentModel;
using System.Linq;
using DriveTime.Properties;

namespace DriveTime
{
    /// <summary>A description read from the add-in's resources, so that it follows the UI language.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _resourceKey;

        public LocalizedDescriptionAttribute(string resourceKey)
        {
            _resourceKey = resourceKey;
        }

        public override string Description => Resources.ResourceManager.GetString(_resourceKey, Resources.Culture) ?? _resourceKey;
    }

    public static class EnumExtensions
    {
        /// <summary>The attribute of type T on this enum value's field, or null.</summary>
        public static T GetAttribute<T>(this Enum value) where T : Attribute
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttributes(typeof(T), false).Cast<T>().FirstOrDefault();
        }
    }
}
