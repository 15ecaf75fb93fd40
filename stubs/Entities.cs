// Stand-in for the Unity host: a world with its flags and its ghost serializer collection, and the
// system interface and state through which the host runs a system in it.
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode.LowLevel.Unsafe;

namespace Unity.Entities
{
    public interface IComponentData { }

    [Flags]
    public enum WorldFlags
    {
        Game = 1,
        Client = 2,
        Server = 4,
        ClientServer = 8,
    }

    public struct ComponentType
    {
        public Type Type;
        public bool IsZeroSized;

        public static ComponentType ReadWrite<T>() => new ComponentType
        {
            Type = typeof(T),
            IsZeroSized = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == 0,
        };
    }

    public interface ISystem
    {
        void OnCreate(ref SystemState state);
    }

    public struct WorldUnmanaged
    {
        public WorldFlags Flags;
    }

    public struct SystemState
    {
        public World World;
        public WorldUnmanaged WorldUnmanaged => new WorldUnmanaged { Flags = World.Flags };
    }

    public sealed class World
    {
        public readonly WorldFlags Flags;
        public readonly List<GhostComponentSerializer.State> GhostComponentSerializers = new List<GhostComponentSerializer.State>();

        public World(WorldFlags flags) => Flags = flags;

        public void CreateSystem<T>() where T : struct, ISystem
        {
            var state = new SystemState { World = this };
            new T().OnCreate(ref state);
        }
    }
}
