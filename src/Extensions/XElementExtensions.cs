/*
 * Converts XML attribute or child-element text to a requested type using the TypeConverter that
 * TypeDescriptor returns for that type. A missing attribute or element is converted from an empty
 * string instead, so int? yields null (letting callers add ?? defaults) and string yields an empty
 * string.
 */
using System;
using System.Xml.Linq;
using System.ComponentModel;

namespace TurbineLabeler.Extensions
{
    /// <summary>
    /// Extensions for the .NET XML <see cref="XElement"/> class.
    /// </summary>
    public static class XElementExtensions
    {
        public static T AttributeValue<T>(this XElement element, string attributeName)
        {
            var attribute = element.Attribute(attributeName);

            return attribute == null 
                ? Converts.To<T>(string.Empty) 
                : Converts.To<T>(attribute.Value);
        }

        /// <summary>
        /// Reads a child element's text.
        /// </summary>
        public static T ElementValue<T>(this XElement element, string elementName)
        {
            var output = element.Element(elementName);

            return output == null
                ? Converts.To<T>(string.Empty)
                : Converts.To<T>(output.Value);
        }

        /// <summary>
        /// Utility methods to convert between types.
        /// </summary>
        static class Converts
        {
            public static T To<T>(object value)
            {
                return (T)To(typeof(T), value);
            }
            public static object To(Type t, object value)
            {
                var tc = TypeDescriptor.GetConverter(t);
                // Text the converter cannot parse, such as "abc" read as int?, makes ConvertFrom
                // throw instead of producing a default.
                return tc.ConvertFrom(value);
            }
            public static void RegisterTypeConverter<T, TC>() where TC : TypeConverter
            {
                // Adds a TypeConverterAttribute to T at runtime so later GetConverter(typeof(T))
                // calls in To use TC for that type.
                TypeDescriptor.AddAttributes(typeof(T), new TypeConverterAttribute(typeof(TC)));
            }
        }
    }
}
