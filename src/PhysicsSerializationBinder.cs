using System;
using System.Runtime.Serialization;

namespace Keysight.PhysicsJson
{
    /// <summary>
    /// Names each type by its full name and its assembly's simple name, so client and server bind
    /// the same type whatever the assembly's version; the base class writes empty names, which
    /// then fail to bind on the way back.
    /// </summary>
    public class PhysicsSerializationBinder : SerializationBinder
    {
        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.GetName().Name;
            typeName = serializedType.FullName;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            return Type.GetType(typeName + ", " + assemblyName, true);
        }
    }
}
