// Engine stand-in: JsonUtility handed on to Newtonsoft.Json with the engine's rules: public and
// [SerializeField] fields of serializable types only (no properties, no dictionaries), enums as
// numbers, null strings written as "", null lists as [], null nested classes as default objects,
// missing fields keep their initial values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private sealed class EngineRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                var stack = new Stack<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) stack.Push(t);
                foreach (Type t in stack)
                    members.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => Cloner.IsSerializedField(f) && !typeof(Object).IsAssignableFrom(f.FieldType)));
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                property.ValueProvider = new DefaultingValueProvider((FieldInfo)member, property.ValueProvider, 0);
                return property;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsPrimitive || objectType.IsEnum || objectType == typeof(string) || objectType.IsArray
                    || (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>)))
                    return base.CreateContract(objectType);
                return CreateObjectContract(objectType);
            }
        }

        /// <summary>Writes the engine's defaults where a field holds null.</summary>
        private sealed class DefaultingValueProvider : IValueProvider
        {
            private readonly FieldInfo m_Field;
            private readonly IValueProvider m_Inner;
            private readonly int m_Depth;

            public DefaultingValueProvider(FieldInfo field, IValueProvider inner, int depth)
            {
                m_Field = field;
                m_Inner = inner;
                m_Depth = depth;
            }

            public void SetValue(object target, object value) => m_Inner.SetValue(target, value);

            public object GetValue(object target) => m_Inner.GetValue(target) ?? DefaultFor(m_Field.FieldType);

            private static object DefaultFor(Type t)
            {
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
                if (t.IsClass && t.GetConstructor(Type.EmptyTypes) != null && !HasCycle(t, new HashSet<Type>())) return Activator.CreateInstance(t);
                return null;
            }

            private static bool HasCycle(Type t, HashSet<Type> seen)
            {
                if (!seen.Add(t)) return true;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(Cloner.IsSerializedField))
                    if (f.FieldType.IsClass && f.FieldType != typeof(string) && !f.FieldType.IsArray && !f.FieldType.IsGenericType
                        && HasCycle(f.FieldType, new HashSet<Type>(seen)))
                        return true;
                return false;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new EngineRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            Error = (sender, args) =>
            {
                if (args.ErrorContext.Member != null && !(args.ErrorContext.Error is JsonReaderException)) args.ErrorContext.Handled = true;
            }
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // A top-level array or primitive is written here as plain JSON; Unity's JsonUtility
            // only handles plain classes and structs at the top level and gives "{}" for an array.
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // Any type that can be constructed is created and filled here, including classes
                // derived from UnityEngine.Object. Unity's FromJson refuses MonoBehaviour and
                // ScriptableObject types with an ArgumentException, so code that passes them works
                // here but not in Unity.
                object target = Activator.CreateInstance(type, true);
                JsonConvert.PopulateObject(json, target, Settings);
                return target;
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
