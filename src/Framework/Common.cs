using System.Collections;
using System.Globalization;

namespace QuaraNo
{
    /// <summary>
    /// Converts values read from the database, the environment or the caller to a wanted type.
    /// </summary>
    public static class ConvertValue
    {
        public static T To<T>(this object value)
        {
            var result = ConvertTo(typeof(T), value);
            return result == null ? default : (T)result;
        }

        /// <summary>
        /// Null and DBNull give the type's default; Nullable&lt;T&gt; converts to T; enums take their
        /// name (ignoring case) or number; text that does not parse gives the default.
        /// </summary>
        public static object ConvertTo(Type type, object value)
        {
            var target = type.NormalizeFieldType();
            var fallback = type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            if (value == null || value is DBNull)
                return fallback;
            if (target.IsInstanceOfType(value))
                return value;
            try
            {
                if (target.IsEnum)
                    return value is string name
                        ? (Enum.TryParse(target, name, true, out var parsed) ? parsed : fallback)
                        : Enum.ToObject(target, value);
                return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (FormatException) when (value is string)
            {
                return fallback;
            }
        }
    }

    public static class TypeNormalizeExtensions
    {
        /// <summary>
        /// Unwraps Nullable&lt;T&gt; to T; every other type, enums included, stays as it is.
        /// </summary>
        public static Type NormalizeFieldType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }
    }
}

namespace QuaraNo.Common
{
    public static class StringExtensions
    {
        public static IEnumerable<string> BreakIntoSegments(this string value, char separator)
        {
            return value.Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

namespace QuaraNo.Common.Collections
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// True for null as well as for a sequence without elements.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static void AddNotNull<T>(this ICollection<T> list, T item)
        {
            if (item != null)
                list.Add(item);
        }

        public static object GetValue(this IDictionary dictionary, object key)
        {
            return dictionary != null && dictionary.Contains(key) ? dictionary[key] : null;
        }

        public static T GetValue<T>(this IDictionary dictionary, object key)
        {
            return ConvertValue.To<T>(dictionary.GetValue(key));
        }
    }
}

namespace QuaraNo.Common.Convert
{
    public static class ObjectConvertExtensions
    {
        public static string AsString(this object value)
        {
            return value?.ToString();
        }
    }
}

namespace QuaraNo.Common.Extensions
{
    using QuaraNo.Orm;

    public static class TypeExtensions
    {
        public static bool IsEnum(this Type type)
        {
            return type.IsEnum;
        }

        public static bool HasInterface(this Type type, Type interfaceType)
        {
            return interfaceType.IsAssignableFrom(type);
        }
    }

    public static class EnumerableExtensions
    {
        public static string Combine(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        /// <summary>
        /// The value read for the field, converted to T; default when the row has no such field.
        /// </summary>
        public static T ByField<T>(this Dictionary<iMetaDataField, object> values, iMetaDataField field)
        {
            return ConvertValue.To<T>(values.TryGetValue(field, out var value) ? value : null);
        }
    }
}
