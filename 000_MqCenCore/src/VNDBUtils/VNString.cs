/*
 * Turns a value into JSON text with Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace VNDBUtils
{
    public static class VNString
    {
        public static string JSON_Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
