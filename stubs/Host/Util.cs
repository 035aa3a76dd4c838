// Stand-in for the host platform's utilities: strings, objects, resources, logging, JSON and hashing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Kingdee.BOS.Util
{
    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static string JoinFilterString(string filter, string condition, string op)
        {
            if (string.IsNullOrWhiteSpace(filter)) return condition;
            if (string.IsNullOrWhiteSpace(condition)) return filter;
            return $"({filter}) {op} ({condition})";
        }

        /// <summary>
        /// SQL that reads the table-valued parameter (bound as a JSON array) as rows of one column FID,
        /// integers for type 1 and text for type 2; as a table expression when asTable is set, else as a select.
        /// </summary>
        public static string GetSqlWithCardinality(int count, string paramName, int type, bool asTable = false)
        {
            var select = $"SELECT FID FROM (SELECT CAST(value AS {(type == 1 ? "INTEGER" : "TEXT")}) AS FID FROM json_each({paramName}))";
            return asTable ? "(" + select + ")" : select;
        }
    }

    public static class ObjectUtils
    {
        public static int Object2Int(object value, int defaultValue)
        {
            return value != null && int.TryParse(Convert.ToString(value), out var i) ? i : defaultValue;
        }

        public static bool IsNullOrEmpty(object value) => value == null || value is DBNull || Convert.ToString(value).Length == 0;

        public static bool IsNullOrEmptyOrWhiteSpace(object value) => value == null || value is DBNull || string.IsNullOrWhiteSpace(Convert.ToString(value));
    }

    public static class ExtensionMethods
    {
        public static bool IsEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static bool IsNullOrEmptyOrWhiteSpace(this object value) => ObjectUtils.IsNullOrEmptyOrWhiteSpace(value);
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS, MOB, MOBILE }

    public static class ResManager
    {
        /// <summary>
        /// The id and subsystem are ignored, and the given text always comes back. The platform
        /// looks the string up by id in the resources of the current language.
        /// </summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem) => text;
    }
}

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Info(string category, string message) => Console.Error.WriteLine($"[INFO] {category}: {message}");

        public static void Error(string category, string message, Exception ex) => Console.Error.WriteLine($"[ERROR] {category}: {message} {ex?.Message}");
    }

    public static class LoggerWithContext
    {
        public static void Info(Context ctx, string category, string message) => Logger.Info(category, $"[{ctx?.DBId}] {message}");

        public static void Error(Context ctx, string category, string message, Exception ex) => Logger.Error(category, $"[{ctx?.DBId}] {message}", ex);
    }
}

namespace Kingdee.BOS.JSON
{
    public class JSONObject : Dictionary<string, object> { }

    public static class KDObjectConverter
    {
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings { Converters = { new DynamicObjectConverter() } };

        public static string SerializeObject(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value, Settings);

        /// <summary>Writes a dynamic object as its property values by name.</summary>
        private class DynamicObjectConverter : Newtonsoft.Json.JsonConverter<Orm.DataEntity.DynamicObject>
        {
            public override bool CanRead => false;

            public override void WriteJson(Newtonsoft.Json.JsonWriter writer, Orm.DataEntity.DynamicObject value, Newtonsoft.Json.JsonSerializer serializer)
            {
                serializer.Serialize(writer, value.DynamicObjectType.Properties.ToDictionary(p => p.Name, p => p.GetValue(value)));
            }

            public override Orm.DataEntity.DynamicObject ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, Orm.DataEntity.DynamicObject existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) => throw new NotSupportedException();
        }

        public static T DeserializeObject<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}

namespace Kingdee.BOS.DataEntity
{
    public static class AesEncrypUtils
    {
        /// <summary>SHA-256 of the UTF-8 text, as lower-case hex.</summary>
        public static string GetSha256Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
