// Stand-in for the private Json.NET fork named JsonNet: the types and members that src/ uses,
// handing the work on to the NuGet packages Newtonsoft.Json and Newtonsoft.Json.Bson.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Serialization;

namespace JsonNet
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class JsonIgnoreAttribute : Attribute
    {
    }

    public enum TypeNameHandling { All }
    public enum TypeBindingErrorHandling { Throw }
    public enum ReferenceLoopHandling { Ignore }
    public enum DictionaryKeyHandling { Preserve }
    public enum PrimitiveArrayHandling { Preserve }
    public enum NonWritableHandling { Preserve }
    public enum ObjectCreationHandling { Replace }
    public enum ConstructorHandling { AllowNonPublicDefaultConstructor }

    public class JsonSerializerSettings
    {
        public IContractResolver ContractResolver { get; set; }
        public SerializationBinder Binder { get; set; }
        public TypeNameHandling TypeNameHandling { get; set; }
        public TypeBindingErrorHandling TypeBindingErrorHandling { get; set; }
        public ReferenceLoopHandling ReferenceLoopHandling { get; set; }
        public DictionaryKeyHandling DictionaryKeyHandling { get; set; }
        public PrimitiveArrayHandling PrimitiveArrayHandling { get; set; }
        public NonWritableHandling NonWritableHandling { get; set; }
        public ObjectCreationHandling ObjectCreationHandling { get; set; }
        public ConstructorHandling ConstructorHandling { get; set; }
    }

    public class JsonSerializer
    {
        private readonly Newtonsoft.Json.JsonSerializer m_serializer;

        private JsonSerializer(Newtonsoft.Json.JsonSerializer serializer)
        {
            m_serializer = serializer;
        }

        /// <summary>
        /// Each setting is handed on under the same name. Throw on a type that fails to bind,
        /// dictionary keys as they are, primitive arrays with their type and members that can't
        /// be written are what Newtonsoft.Json does anyway, so those four have nothing to set.
        /// </summary>
        public static JsonSerializer Create(JsonSerializerSettings settings)
        {
#pragma warning disable CS0618 // Binder takes a SerializationBinder, as the fork's does
            Newtonsoft.Json.JsonSerializerSettings target = new Newtonsoft.Json.JsonSerializerSettings()
            {
                ContractResolver = settings.ContractResolver,
                Binder = settings.Binder,
                TypeNameHandling = Enum.Parse<Newtonsoft.Json.TypeNameHandling>(settings.TypeNameHandling.ToString()),
                ReferenceLoopHandling = Enum.Parse<Newtonsoft.Json.ReferenceLoopHandling>(settings.ReferenceLoopHandling.ToString()),
                ObjectCreationHandling = Enum.Parse<Newtonsoft.Json.ObjectCreationHandling>(settings.ObjectCreationHandling.ToString()),
                ConstructorHandling = Enum.Parse<Newtonsoft.Json.ConstructorHandling>(settings.ConstructorHandling.ToString())
            };
#pragma warning restore CS0618
            return new JsonSerializer(Newtonsoft.Json.JsonSerializer.Create(target));
        }

        public void Serialize(Newtonsoft.Json.JsonWriter writer, object value)
        {
            m_serializer.Serialize(writer, value);
        }

        public object Deserialize(Newtonsoft.Json.JsonReader reader, Type objectType)
        {
            return m_serializer.Deserialize(reader, objectType);
        }
    }

    public class JsonTextWriter : Newtonsoft.Json.JsonTextWriter
    {
        public JsonTextWriter(TextWriter textWriter) : base(textWriter)
        {
        }
    }

    public class JsonTextReader : Newtonsoft.Json.JsonTextReader
    {
        public JsonTextReader(TextReader reader) : base(reader)
        {
        }
    }
}

namespace JsonNet.Bson
{
    public class BsonWriter : BsonDataWriter
    {
        public BsonWriter(Stream stream) : base(stream)
        {
        }
    }

    public class BsonReader : BsonDataReader
    {
        public BsonReader(Stream stream) : base(stream)
        {
        }
    }
}

namespace JsonNet.Serialization
{
    /// <summary>
    /// Writes a type that has a string TypeConverter as an object with its members, not as the
    /// converter's string, and leaves out members marked with JsonNet's JsonIgnore.
    /// </summary>
    public class NoStringConvertContractResolver : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            JsonContract contract = base.CreateContract(objectType);
            if (contract is JsonStringContract && !typeof(Type).IsAssignableFrom(objectType))
            {
                return CreateObjectContract(objectType);
            }
            return contract;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            if (member.IsDefined(typeof(JsonIgnoreAttribute), true))
            {
                property.Ignored = true;
            }
            return property;
        }
    }
}
