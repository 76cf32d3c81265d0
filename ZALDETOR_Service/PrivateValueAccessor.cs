using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace ZALDETOR_Service
{
    [ExcludeFromCodeCoverage]
    public class PrivateValueAccessor
    {
        /// <summary>
        /// Only non-public instance members match; public or static ones are never found. The field
        /// is writable, so changing it affects every lookup.
        /// </summary>
        public static BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField |
                                           BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty;

        /// <summary>
        /// Returns null when no property of that name matches. Private members declared on a base
        /// class are not found, so pass the declaring type.
        /// </summary>
        public static PropertyInfo GetPrivatePropertyInfo(Type type, string propertyName)
        {
            var info = type.GetProperties(Flags);

            var propInfo = info.FirstOrDefault(property => property.Name == propertyName);

            return propInfo;
        }

        public static Object GetPrivatePropertyValue(Type type, string propertyName, Object o)
        {
            var propInfo = GetPrivatePropertyInfo(type, propertyName);

            var value = propInfo.GetValue(o);

            return value;
        }

        /// <summary>
        /// Returns null when no field of that name matches.
        /// </summary>
        public static FieldInfo GetPrivateFieldInfo(Type type, string fieldName)
        {
            var info = type.GetFields(Flags);
            var feildInfo = info.FirstOrDefault(field => field.Name == fieldName);

            return feildInfo;
        }

        public static Object GetPrivateFieldValue(Type type, string fieldName, Object o)
        {
            var feildInfo = GetPrivateFieldInfo(type, fieldName);
            var value = feildInfo.GetValue(o);

            return value;
        }
    }
}
