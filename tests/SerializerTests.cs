/*
 * Exercises the serializer the way the host does: each test registers it in a new World through
 * the registration system, then calls the callbacks in the returned State on unmanaged snapshot
 * buffers of 16 bytes per entity. Register resets the serializer's cached setup by reflection
 * unless told not to, so each registration reruns GetState's setup. Snapshots, Value and Mask
 * build and read that buffer layout. PostSerialize plays the server's write into a new stream, and
 * Deserialize plays the client's read of the first entity from it. The static model and states
 * exist so the tests can pass them by ref or take their address for the callbacks.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Netcode;
using Unity.Netcode.LowLevel.Unsafe;
using Unity_Netcode_Runtime_Generated_Unity_Netcode;
using Xunit;
using Component = Unity.Netcode.NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen;
using Serializer = Unity_Netcode_Runtime_Generated_Unity_Netcode.Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer;

// One class, so its tests never run at once: GetState caches in process-wide statics.
public unsafe class SerializerTests
{
    // Each entity's snapshot: one change-mask word, padded to 8 bytes, then the Snapshot.
    const int Offset = 8, Stride = 16;
    /// <summary>
    /// Static fields, so they can be passed by ref and pinned with fixed.
    /// </summary>
    static StreamCompressionModel s_Model;
    static GhostSerializerState s_SerializerState;
    static GhostDeserializerState s_DeserializerState;

    // Clears the cache, then does what the host does: runs the registration system in a new world.
    static GhostComponentSerializer.State Register(WorldFlags flags, bool fresh = true)
    {
        // Sets s_StateInitialized back to false so GetState repeats its setup; fresh: false keeps
        // whatever the previous registration cached.
        if (fresh)
            typeof(Serializer).GetField("s_StateInitialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        var world = new World(flags);
        world.CreateSystem<GhostComponentSerializerRegistrationSystem>();
        // Assert.Single also checks that the registration added exactly one State.
        return Assert.Single(world.GhostComponentSerializers);
    }

    /// <summary>
    /// Each read registers anew in a server world with the cache cleared.
    /// </summary>
    static GhostComponentSerializer.State Server => Register(WorldFlags.Game | WorldFlags.Server);

    static IntPtr Alloc(int bytes) => (IntPtr)NativeMemory.AllocZeroed((nuint)bytes);

    /// <summary>
    /// One zeroed 16-byte snapshot per value: mask word 0 at offset 0, the value at Offset 8.
    /// </summary>
    static IntPtr Snapshots(params ulong[] values)
    {
        var data = Alloc(values.Length * Stride);
        for (int i = 0; i < values.Length; ++i)
            *(ulong*)(data + i * Stride + Offset) = values[i];
        return data;
    }

    static ulong Value(IntPtr snapshots, int i) => *(ulong*)(snapshots + i * Stride + Offset);

    static uint Mask(IntPtr snapshots, int i) => *(uint*)(snapshots + i * Stride);

    /// <summary>
    /// baselines needs three entries per entity, zero for a missing one; startBits comes back with
    /// each entity's starting bit and bit count.
    /// </summary>
    static (DataStreamWriter, int[]) PostSerialize(GhostComponentSerializer.State state, IntPtr snapshots, int count, IntPtr[] baselines, int maskOffsetInBits = 0)
    {
        var writer = new DataStreamWriter();
        var startBits = new int[2 * count];
        fixed (IntPtr* baselinePtr = baselines)
        fixed (int* startBitPtr = startBits)
            state.PostSerialize.Ptr(snapshots, Offset, Stride, maskOffsetInBits, count, (IntPtr)baselinePtr, ref writer, ref s_Model, (IntPtr)startBitPtr);
        return (writer, startBits);
    }

    // The client's part: reads one entity from the packet into a fresh snapshot, its mask taken from changeMask.
    static ulong Deserialize(GhostComponentSerializer.State state, DataStreamWriter writer, IntPtr baseline, IntPtr changeMask)
    {
        // The fresh snapshot starts at 5, so a result of 5 would mean Deserialize wrote nothing.
        var received = Snapshots(5);
        var reader = new DataStreamReader(writer);
        // The mask bit is read at offset 0 of changeMask, and the reader starts at the first bit,
        // so this reads the first entity written.
        state.Deserialize.Ptr(received + Offset, baseline + Offset, ref reader, ref s_Model, changeMask, 0);
        return Value(received, 0);
    }

    [Fact]
    public void RegisterHandsTheFilledStateToTheWorld()
    {
        var state = Server;
        Assert.Equal(typeof(Component), state.ComponentType.Type);
        // One 8-byte ulong in the component and in the snapshot, and one change-mask bit.
        Assert.Equal((8, 8, 1), (state.ComponentSize, state.SnapshotSize, state.ChangeMaskBits));
        Assert.NotNull(state.PostSerialize.Ptr);
        Assert.NotNull(state.Serialize.Ptr);
        Assert.NotNull(state.CopyToSnapshot.Ptr);
        Assert.NotNull(state.CopyFromSnapshot.Ptr);
        Assert.NotNull(state.RestoreFromBackup.Ptr);
        Assert.NotNull(state.PredictDelta.Ptr);
        Assert.NotNull(state.Deserialize.Ptr);
    }

    /// <summary>
    /// Game alone or Client alone leaves the callbacks null; Game with ClientServer, Client or
    /// Server fills them.
    /// </summary>
    [Theory]
    [InlineData(WorldFlags.Game, false)]
    [InlineData(WorldFlags.Client, false)]
    [InlineData(WorldFlags.Game | WorldFlags.ClientServer, true)]
    [InlineData(WorldFlags.Game | WorldFlags.Client, true)]
    [InlineData(WorldFlags.Game | WorldFlags.Server, true)]
    public void SetupNeedsGameWithClientServerClientOrServer(WorldFlags flags, bool filled)
    {
        Assert.Equal(filled, Register(flags).Deserialize.Ptr != null);
    }

    [Fact]
    public void FailedSetupIsRetriedAndSuccessIsCached()
    {
        // Setup fails in a Game-only world and is not cached, so the Game | Client registration
        // after it runs setup again without a reset and succeeds.
        Assert.Null(Register(WorldFlags.Game).CopyToSnapshot.Ptr);
        Assert.NotNull(Register(WorldFlags.Game | WorldFlags.Client, fresh: false).CopyToSnapshot.Ptr);
        // Once setup has succeeded, even a Game-only world gets the filled State from the cache.
        Assert.NotNull(Register(WorldFlags.Game, fresh: false).CopyToSnapshot.Ptr);
    }

    [Fact]
    public void CopyToSnapshotHonoursStridesAndOffset()
    {
        // Components are 24 bytes apart, wider than the 8-byte component, so the values at 0 and
        // 24 land in snapshots 0 and 1 only if componentStride is honoured.
        var components = Alloc(2 * 24);
        *(ulong*)components = 1000;
        *(ulong*)(components + 24) = 2000;
        var snapshots = Alloc(2 * Stride);
        fixed (GhostSerializerState* serializerState = &s_SerializerState)
            Server.CopyToSnapshot.Ptr((IntPtr)serializerState, snapshots, Offset, Stride, components, 24, 2);
        // Mask 0 shows CopyToSnapshot leaves the change-mask word alone.
        Assert.Equal((1000UL, 2000UL, 0U), (Value(snapshots, 0), Value(snapshots, 1), Mask(snapshots, 1)));
    }

    [Fact]
    public void CopyFromSnapshotTakesTheSnapshotBefore()
    {
        var before = Snapshots(1000);
        var after = Snapshots(1001);
        // Factor 0.75 makes no difference: the component gets the before value 1000, not 1001 or a
        // blend.
        var entry = new GhostComponentSerializer.SnapshotInterpolationEntry { SnapshotBefore = before, SnapshotAfter = after, InterpolationFactor = 0.75f };
        var component = new Component();
        fixed (GhostDeserializerState* deserializerState = &s_DeserializerState)
            Server.CopyFromSnapshot.Ptr((IntPtr)deserializerState, (IntPtr)(&entry), Offset, sizeof(GhostComponentSerializer.SnapshotInterpolationEntry),
                (IntPtr)(&component), sizeof(Component), 1);
        Assert.Equal(1000UL, component.m_Value);
    }

    [Fact]
    public void ChangeMaskBitAtItsOffsetLeavesItsNeighbours()
    {
        // Entity 0's mask word starts all ones and entity 1's at zero. With maskOffsetInBits 5,
        // entity 0 (1000 against 1000) must clear only bit 5, and entity 1 (2001 against 2000)
        // must set only bit 5.
        var snapshots = Snapshots(1000, 2001);
        var baseline = Snapshots(1000, 2000);
        *(uint*)snapshots = uint.MaxValue;
        // Serialize copies these components over the snapshots, so they hold the same values.
        var components = Alloc(2 * 8);
        *(ulong*)components = 1000;
        *(ulong*)(components + 8) = 2001;
        var writer = new DataStreamWriter();
        var startBits = new int[4];
        // Only the first baseline slot is filled for each entity, so the plain, non-predicted path
        // runs.
        var baselines = new[] { baseline, 0, 0, baseline + Stride, 0, 0 };
        fixed (IntPtr* baselinePtr = baselines)
        fixed (int* startBitPtr = startBits)
        fixed (GhostSerializerState* serializerState = &s_SerializerState)
            Server.Serialize.Ptr((IntPtr)serializerState, snapshots, Offset, Stride, 5, components, 2, (IntPtr)baselinePtr, ref writer, ref s_Model, (IntPtr)startBitPtr);
        Assert.Equal(~(1U << 5), Mask(snapshots, 0));
        Assert.Equal(1U << 5, Mask(snapshots, 1));
    }

    [Fact]
    public void SerializeWritesMaskedDeltasAgainstPlainOrPredictedBaselines()
    {
        // Entity 0 has no baseline; entity 1 has three (1003, 1001, 1000), so 1006 is written
        // against the predicted 1005.
        var earlier = new[] { Snapshots(0, 1003), Snapshots(0, 1001), Snapshots(0, 1000) };
        // Entity 0 has all slots zero and is written against the zero baseline; entity 1's
        // prediction is 1003 + (1003 - 1001) = 1005.
        var baselines = new[] { 0, 0, 0, earlier[0] + Stride, earlier[1] + Stride, earlier[2] + Stride };
        var components = Alloc(2 * 8);
        *(ulong*)components = 7;
        *(ulong*)(components + 8) = 1006;
        var snapshots = Alloc(2 * Stride);
        var writer = new DataStreamWriter();
        var startBits = new int[4];
        fixed (IntPtr* baselinePtr = baselines)
        fixed (int* startBitPtr = startBits)
        fixed (GhostSerializerState* serializerState = &s_SerializerState)
            Server.Serialize.Ptr((IntPtr)serializerState, snapshots, Offset, Stride, 0, components, 2, (IntPtr)baselinePtr, ref writer, ref s_Model, (IntPtr)startBitPtr);

        // Both masks are 1: 7 differs from 0, and 1006 from 1005.
        Assert.Equal((7UL, 1006UL, 1U, 1U), (Value(snapshots, 0), Value(snapshots, 1), Mask(snapshots, 0), Mask(snapshots, 1)));
        var reader = new DataStreamReader(writer);
        // The stream holds entity 0's delta first, then entity 1's, each readable against the
        // baseline it was written against.
        Assert.Equal(7UL, reader.ReadPackedULongDelta(0, s_Model));
        Assert.Equal(1006UL, reader.ReadPackedULongDelta(1005, s_Model));
        // Entity 0 starts at bit 0 and writes startBits[1] bits; entity 1 starts where entity 0
        // ended and writes the rest of the stream.
        Assert.Equal(new[] { 0, startBits[1], startBits[1], writer.LengthInBits - startBits[1] }, startBits);

        // PostSerialize on the snapshots Serialize just filled yields the same bit layout and the
        // same first delta.
        var (post, postStartBits) = PostSerialize(Server, snapshots, 2, baselines);
        Assert.Equal(startBits, postStartBits);
        Assert.Equal(new DataStreamReader(writer).ReadPackedULongDelta(0, s_Model), new DataStreamReader(post).ReadPackedULongDelta(0, s_Model));
    }

    [Fact]
    public void DeserializeReadsTheDeltaWhenTheBitIsSet()
    {
        var state = Server;
        var baseline = Snapshots(1000);
        // The value 1001 is written against the baseline 1000.
        var (writer, _) = PostSerialize(state, Snapshots(1001), 1, new[] { baseline, 0, 0 });
        // The change mask handed to Deserialize has bit 0 set, so it reads the delta from the
        // stream.
        var changeMask = Snapshots(0);
        *(uint*)changeMask = 1;
        Assert.Equal(1001UL, Deserialize(state, writer, baseline, changeMask));
    }

    [Fact]
    public void UnchangedValueWritesNothingAndDeserializesToTheBaseline()
    {
        var state = Server;
        var baseline = Snapshots(2000);
        var snapshots = Snapshots(2000);
        var (writer, _) = PostSerialize(state, snapshots, 1, new[] { baseline, 0, 0 });
        // An unchanged value writes zero bits and leaves the mask bit clear.
        Assert.Equal((0, 0U), (writer.LengthInBits, Mask(snapshots, 0)));
        // The snapshot's cleared mask word serves as the change mask, so Deserialize returns the
        // baseline 2000.
        Assert.Equal(2000UL, Deserialize(state, writer, baseline, snapshots));
    }

    [Fact]
    public void PredictDeltaRewritesTheSnapshotWithTheEstimate()
    {
        var snapshots = Snapshots(1003, 1001, 1000);
        var predictor = new GhostDeltaPredictor();
        // The estimate 1003 + (1003 - 1001) = 1005 overwrites the first snapshot, which is also
        // the first argument.
        Server.PredictDelta.Ptr(snapshots + Offset, snapshots + Stride + Offset, snapshots + 2 * Stride + Offset, ref predictor);
        Assert.Equal(1005UL, Value(snapshots, 0));
    }

    [Fact]
    public void FullSixtyFourBitIdSurvivesPredictionAndPackedDelta()
    {
        var state = Server;
        // The largest ulong.
        const ulong id = 18446744073709551615;
        var snapshots = Snapshots(id, id, id);
        var predictor = new GhostDeltaPredictor();
        // With three equal values the estimate is id + 0, so the prediction keeps all 64 bits.
        state.PredictDelta.Ptr(snapshots + Offset, snapshots + Stride + Offset, snapshots + 2 * Stride + Offset, ref predictor);
        Assert.Equal(id, Value(snapshots, 0));

        var zero = Snapshots(0);
        // With no baselines the write is against zero; the shown stream turns id - 0 into the long
        // -1, whose zigzag is 1, a one-bit payload.
        var (writer, _) = PostSerialize(state, snapshots, 1, new IntPtr[3]);
        // PostSerialize set the mask bit in snapshots, which then serves as the change mask for
        // the read against the zero snapshot.
        Assert.Equal(id, Deserialize(state, writer, zero, snapshots));
    }

    [Fact]
    public void RestoreFromBackupCopiesTheBackupOver()
    {
        var component = new Component { m_Value = 0 };
        var backup = new Component { m_Value = 1006 };
        Server.RestoreFromBackup.Ptr((IntPtr)(&component), (IntPtr)(&backup));
        Assert.Equal(1006UL, component.m_Value);
    }
}
