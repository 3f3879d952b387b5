using System.Collections;
using System.Linq;
using System.Reflection;
using MqCenCore;

namespace MqUtilsNET
{
    /// <summary>
    /// Reads property values of objects by name.
    /// </summary>
    public static class ObjectPropertiesCollection
    {
        /// <summary>
        /// The value at a dotted path such as "name.first_name"; "Item" on a list stands for its first
        /// element. Null when a part is missing or null.
        /// </summary>
        public static object GetPropValue(string path, object obj)
        {
            foreach (string part in path.Split('.'))
            {
                if (obj == null)
                    return null;
                if (obj is IList list && part == "Item")
                    obj = list.Count > 0 ? list[0] : null;
                else
                    obj = obj.GetType().GetProperty(part)?.GetValue(obj);
            }
            return obj;
        }
    }

    public static class ObjectExtensions
    {
        public static bool IsList(this object value)
        {
            return value is IList;
        }

        /// <summary>
        /// The text of the first element of the collection that is the value of the source's property; "" when it is empty.
        /// </summary>
        public static object FirstInCollection<T>(this T source, PropertyInfo property, object collection)
        {
            return ((IEnumerable)collection).Cast<object>().FirstOrDefault().IfNull();
        }
    }
}
