/*
 * Converts objects to and from JSON text and BSON bytes through one serializer, which the static
 * constructor builds once and every method shares. The JSON path writes into a single shared
 * StringBuilder under a lock. The BSON byte-array overloads wrap a MemoryStream and delegate to
 * the Stream overloads, which do the actual reading and writing.
 */
using System;
using System.IO;
using System.Text;
using JsonNet;
using JsonNet.Bson;
using JsonNet.Serialization;

namespace Keysight.PhysicsJson 
{
    public class JsonNetUtility
    {
        /// <summary>
        /// Built once with fixed settings, and every JSON and BSON call in this class goes through
        /// this same instance, so changing a setting changes both wire formats.
        /// </summary>
        private static readonly JsonSerializer JsonNetSerializer;

        private static readonly StringBuilder JsonNetStringBuilder;

        static JsonNetUtility()
        {
            NoStringConvertContractResolver resolver = new NoStringConvertContractResolver();
            // Adds non-public members to the default member search, so private and protected
            // fields are serialized alongside public ones.
            resolver.DefaultMembersSearchFlags |= System.Reflection.BindingFlags.NonPublic;
            resolver.IgnoreSerializableInterface = true;
            JsonSerializerSettings setting = new JsonSerializerSettings()
            {
                ContractResolver = resolver,
                Binder = new PhysicsSerializationBinder(),
                TypeNameHandling = TypeNameHandling.All,
                TypeBindingErrorHandling = TypeBindingErrorHandling.Throw,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DictionaryKeyHandling = DictionaryKeyHandling.Preserve,
                PrimitiveArrayHandling = PrimitiveArrayHandling.Preserve,
                NonWritableHandling = NonWritableHandling.Preserve,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
            };
            JsonNetSerializer = JsonSerializer.Create(setting);

            JsonNetStringBuilder = new StringBuilder();
        }

        public static string JsonNetSerialize(object objTarget)
        {
            //one builder serves every caller, so one thread at a time fills and reads it
            lock (JsonNetStringBuilder)
            {
                // Clears what the previous call left, so the result holds only this object's text.
                JsonNetStringBuilder.Remove(0, JsonNetStringBuilder.Length);

                using (var sw = new StringWriter(JsonNetStringBuilder))
                    using (var writer = new JsonTextWriter(sw))
                    {
                        JsonNetSerializer.Serialize(writer, objTarget);
                    }

                // Read while the lock is still held, because once it is released another caller
                // may clear and refill the builder.
                return JsonNetStringBuilder.ToString();
            }
        }
        public static object JsonNetDeserialize(string str, Type type)
        {
            using (var sr = new StringReader(str))
                using (var reader = new JsonTextReader(sr))
                {
                    return JsonNetSerializer.Deserialize(reader, type);
                }
        }

        public static byte[] BsonNetSerialize(object objTarget)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BsonNetSerialize(ms, objTarget);
                // Copies the stream's whole content into a new array of exactly its length.
                return ms.ToArray();
            }
        }

        public static object BsonNetDeserialize(byte[] bytes, Type type)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return BsonNetDeserialize(ms, type);
            }
        }

        public static void BsonNetSerialize(Stream stream, object objTarget)
        {
            using (BsonWriter writer = new BsonWriter(stream))
            {
                JsonNetSerializer.Serialize(writer, objTarget);
            }
        }

        public static object BsonNetDeserialize(Stream stream, Type type)
        {
            using (BsonReader reader = new BsonReader(stream))
            {
                return JsonNetSerializer.Deserialize(reader, type);
            }
        }
    }
}
