using Unity.Entities;

namespace Unity_Netcode_Runtime_Generated_Unity_Netcode
{
    /// <summary>
    /// Created by the host in each world: hands the serializer's State to the world's ghost
    /// serializer collection.
    /// </summary>
    public struct GhostComponentSerializerRegistrationSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.World.GhostComponentSerializers.Add(
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer.GetState(ref state));
        }
    }
}
