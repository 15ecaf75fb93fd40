using Unity.Entities;

namespace Unity.Netcode
{
    /// <summary>
    /// Holds the component the serializer replicates: one 64-bit network object id.
    /// </summary>
    public class NetworkObjectBridge
    {
        public struct NetworkObjectBridge_NetworkObjectId_Gen : IComponentData
        {
            public ulong m_Value;
        }
    }
}
