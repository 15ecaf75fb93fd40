// Does the host's part and no more: a server and a client world each run the registration
// system, and every tick drives the seven callbacks of the State taken from the world's collection.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Netcode;
using Unity.Netcode.LowLevel.Unsafe;
using Unity_Netcode_Runtime_Generated_Unity_Netcode;
using Component = Unity.Netcode.NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen;

static unsafe class Program
{
    // Each entity's snapshot: one change-mask word, padded to 8 bytes, then the Snapshot.
    const int SnapshotOffset = 8;

    static int Main(string[] args)
    {
        // Every argument must be a comma list of plain decimal digits: NumberStyles.None rejects
        // signs, spaces and hex, and an empty piece such as in "1,,2" fails TryParse, so the usage
        // line is printed and 2 returned.
        if (args.Length == 0 || !args.All(a => a.Split(',').All(id => ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _))))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <id,id,...> [<id,id,...> ...]  (one argument per tick, one unsigned id per entity)");
            return 2;
        }
        // One array of ids per argument; the arrays may differ in length.
        var ticks = args.Select(a => a.Split(',').Select(ulong.Parse).ToArray()).ToArray();
        // count is the longest tick. A shorter tick leaves its trailing entities at the zeroed
        // value 0, e.g. the arguments "5,6" "7" give tick 1 the ids 7 and 0.
        int count = ticks.Max(t => t.Length);
        var server = TakeState(WorldFlags.Game | WorldFlags.Server);
        var client = TakeState(WorldFlags.Game | WorldFlags.Client);
        // Both worlds share one layout taken from the server State; with an 8-byte Snapshot the
        // stride is 16 bytes per entity.
        int stride = SnapshotOffset + server.SnapshotSize, size = server.ComponentSize;
        var model = new StreamCompressionModel();
        var predictor = new GhostDeltaPredictor();
        var serializerState = new GhostSerializerState();
        var deserializerState = new GhostDeserializerState();
        var serverSnapshots = new IntPtr[ticks.Length];
        var clientSnapshots = new IntPtr[ticks.Length];
        // zeroBaseline is the all-zero baseline the client reads tick 0 against; predicted is one
        // scratch snapshot reused for every predicted entity.
        IntPtr zeroBaseline = Alloc(stride), predicted = Alloc(stride);

        for (int t = 0; t < ticks.Length; ++t)
        {
            // Server: copy the components to this tick's snapshots, then write them against the
            // snapshots of earlier ticks, once from the copied snapshots and once from the live components.
            var components = Alloc(count * size);
            for (int i = 0; i < ticks[t].Length; ++i)
                GhostComponentSerializer.TypeCast<Component>(components, i * size).m_Value = ticks[t][i];
            serverSnapshots[t] = Alloc(count * stride);
            // Three baselines per entity, newest first: slot k holds tick t-1-k. Slots for ticks
            // before 0 stay zero, so at t = 2 entity i gets ticks 1 and 0 and a zero third slot,
            // and only from t = 3 are all three filled.
            var baselines = new IntPtr[3 * count];
            for (int i = 0; i < count; ++i)
                for (int k = 0; k < 3 && t - 1 - k >= 0; ++k)
                    baselines[3 * i + k] = serverSnapshots[t - 1 - k] + i * stride;
            var packet = new DataStreamWriter();
            // again receives the same entities written a second time, only so its bit counts can
            // be printed beside the packet's.
            var again = new DataStreamWriter();
            var startBits = new int[2 * count];
            var againBits = new int[2 * count];
            fixed (IntPtr* baselinePtr = baselines)
            fixed (int* startBitPtr = startBits, againBitPtr = againBits)
            {
                // Order matters: PostSerialize writes from the snapshots CopyToSnapshot has just
                // filled, and it also sets each entity's change-mask word, which the client copies
                // below.
                server.CopyToSnapshot.Ptr((IntPtr)(&serializerState), serverSnapshots[t], SnapshotOffset, stride, components, size, count);
                server.PostSerialize.Ptr(serverSnapshots[t], SnapshotOffset, stride, 0, count, (IntPtr)baselinePtr, ref packet, ref model, (IntPtr)startBitPtr);
                // Serialize copies the live components into the same snapshots again before
                // writing, with the same baselines.
                server.Serialize.Ptr((IntPtr)(&serializerState), serverSnapshots[t], SnapshotOffset, stride, 0, components, count, (IntPtr)baselinePtr, ref again, ref model, (IntPtr)againBitPtr);
            }

            // Client: the change-mask words travel with the packet; each entity is read against the
            // client's own earlier snapshots, predicted once three exist.
            clientSnapshots[t] = Alloc(count * stride);
            // The reader walks the packet in entity order, which is the order PostSerialize wrote
            // it.
            var reader = new DataStreamReader(packet);
            var entries = new GhostComponentSerializer.SnapshotInterpolationEntry[count];
            for (int i = 0; i < count; ++i)
            {
                // The mask word is copied from the server snapshot into this client snapshot, and
                // Deserialize reads its bit from there (changeMaskData is the snapshot, offset 0).
                var snapshot = clientSnapshots[t] + i * stride;
                *(uint*)snapshot = *(uint*)(serverSnapshots[t] + i * stride);
                // Each entity is read against the client's own previous snapshot, or all zeros on
                // tick 0.
                var baseline = t > 0 ? clientSnapshots[t - 1] + i * stride : zeroBaseline;
                // From t = 3 the client has three earlier snapshots, the same point at which the
                // server's baselines are all filled, so both sides switch to the predicted
                // baseline on the same tick.
                if (t >= 3)
                {
                    // The whole previous snapshot, mask word included, is copied so PredictDelta
                    // can overwrite its Snapshot part with the estimate from it and ticks t-2 and
                    // t-3.
                    Buffer.MemoryCopy((void*)baseline, (void*)predicted, stride, stride);
                    client.PredictDelta.Ptr(predicted + SnapshotOffset, clientSnapshots[t - 2] + i * stride + SnapshotOffset,
                        clientSnapshots[t - 3] + i * stride + SnapshotOffset, ref predictor);
                    baseline = predicted;
                }
                client.Deserialize.Ptr(snapshot + SnapshotOffset, baseline + SnapshotOffset, ref reader, ref model, snapshot, 0);
                // Before and after are the same snapshot, so the interpolation factor, left at 0,
                // cannot change the value copied.
                entries[i] = new GhostComponentSerializer.SnapshotInterpolationEntry { SnapshotBefore = snapshot, SnapshotAfter = snapshot };
            }
            var clientComponents = Alloc(count * size);
            var backups = Alloc(count * size);
            // The stride passed is the entry size, so the batch loop steps through the entries
            // array, and SnapshotOffset locates the Snapshot inside each snapshot they point to.
            fixed (GhostComponentSerializer.SnapshotInterpolationEntry* entryPtr = entries)
                client.CopyFromSnapshot.Ptr((IntPtr)(&deserializerState), (IntPtr)entryPtr, SnapshotOffset, sizeof(GhostComponentSerializer.SnapshotInterpolationEntry),
                    clientComponents, size, count);
            // A rollback: the components are backed up, overwritten, and restored from the backup.
            Buffer.MemoryCopy((void*)clientComponents, (void*)backups, count * size, count * size);
            // Clearing makes the printed value come only from RestoreFromBackup.
            NativeMemory.Clear((void*)clientComponents, (nuint)(count * size));
            for (int i = 0; i < count; ++i)
                client.RestoreFromBackup.Ptr(clientComponents + i * size, backups + i * size);

            for (int i = 0; i < count; ++i)
                Console.WriteLine($"tick {t} entity {i}: {startBits[2 * i + 1]} bits (serialize {againBits[2 * i + 1]}), " +
                    $"mask {GhostComponentSerializer.CopyFromChangeMask(serverSnapshots[t] + i * stride, 0, 1)}, " +
                    $"client {GhostComponentSerializer.TypeCast<Component>(clientComponents, i * size).m_Value}");
        }
        return 0;
    }

    static GhostComponentSerializer.State TakeState(WorldFlags flags)
    {
        var world = new World(flags);
        world.CreateSystem<GhostComponentSerializerRegistrationSystem>();
        // The registration system adds one State, so index 0 is this serializer.
        return world.GhostComponentSerializers[0];
    }

    /// <summary>
    /// Zeroed memory makes missing entities read 0 and fresh mask words start clear.
    /// </summary>
    static IntPtr Alloc(int bytes) => (IntPtr)NativeMemory.AllocZeroed((nuint)bytes);
}
