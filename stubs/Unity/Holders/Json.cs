// Stand-in for UnityEngine.JsonUtility, handing on to System.Text.Json. As Unity, it writes and
// reads fields only: public instance fields that are neither readonly nor [NonSerialized].
using System;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _compact = MakeOptions(false);
        private static readonly JsonSerializerOptions _pretty = MakeOptions(true);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? _pretty : _compact);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }
            try
            {
                return JsonSerializer.Deserialize<T>(json, _compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static JsonSerializerOptions MakeOptions(bool pretty)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(FieldsOnly);
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = pretty,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = resolver
            };
        }

        // Drops properties, readonly fields and [NonSerialized] fields from an object's contract.
        private static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                ICustomAttributeProvider member = info.Properties[i].AttributeProvider;
                // Only public fields reach this check, since the default resolver gives no private
                // members. A private field marked [SerializeField] is therefore neither written
                // nor read here, unlike Unity's JsonUtility, which includes it.
                bool keep = member is FieldInfo f && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute));
                if (!keep)
                {
                    info.Properties.RemoveAt(i);
                }
            }
        }
    }
}
