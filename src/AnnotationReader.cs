using System;
using System.Reflection;

namespace Thinktecture.UIAnnotations
{
    /// <summary>
    /// Reads DataAnnotations attributes from the properties of a model type.
    /// </summary>
    internal static class AnnotationReader
    {
        /// <summary>
        /// Returns the value of the property attributeProperty of the TAttribute on the public
        /// property propertyName of type, inherited attributes included; default(TValue) where
        /// the property or the attribute is absent.
        /// </summary>
        public static TValue GetAttributeValue<TAttribute, TValue>(Type type, string propertyName, string attributeProperty)
            where TAttribute : Attribute
        {
            TAttribute attribute = GetAttribute<TAttribute>(type, propertyName);
            if (attribute == null)
            {
                return default(TValue);
            }

            return (TValue)typeof(TAttribute).GetProperty(attributeProperty).GetValue(attribute, null);
        }

        /// <summary>
        /// Whether the public property propertyName of type carries TAttribute.
        /// </summary>
        public static bool GetAttributeExists<TAttribute>(Type type, string propertyName)
            where TAttribute : Attribute
        {
            return GetAttribute<TAttribute>(type, propertyName) != null;
        }

        private static TAttribute GetAttribute<TAttribute>(Type type, string propertyName)
            where TAttribute : Attribute
        {
            PropertyInfo property = type.GetProperty(propertyName);
            if (property == null)
            {
                return null;
            }
            return (TAttribute)Attribute.GetCustomAttribute(property, typeof(TAttribute), true);
        }
    }
}
