// Stand-in for the Unity host: the State a serializer registers, the callback types it fills in,
// the change-mask bit operations and the batch loops the host runs over count entities.
// Batch layout: entity i's snapshot at snapshotData + i * snapshotStride, its change-mask words at
// the start of that snapshot, this component's bits at maskOffsetInBits, its Snapshot at
// snapshotOffset; baselines holds three pointers per entity (zero: none), entityStartBit two ints
// per entity (the writer's bit position before it, the bits it wrote).
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Unity.Netcode.LowLevel.Unsafe
{
    public static unsafe class GhostComponentSerializer
    {
        public delegate void PostSerializeDelegate(IntPtr snapshotData, int snapshotOffset, int snapshotStride, int maskOffsetInBits,
            int count, IntPtr baselines, ref DataStreamWriter writer, ref StreamCompressionModel compressionModel, IntPtr entityStartBit);
        public delegate void SerializeDelegate(IntPtr stateData, IntPtr snapshotData, int snapshotOffset, int snapshotStride, int maskOffsetInBits,
            IntPtr componentData, int count, IntPtr baselines, ref DataStreamWriter writer, ref StreamCompressionModel compressionModel, IntPtr entityStartBit);
        public delegate void CopyToFromSnapshotDelegate(IntPtr stateData, IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            IntPtr componentData, int componentStride, int count);
        public delegate void RestoreFromBackupDelegate(IntPtr componentData, IntPtr backupData);
        public delegate void PredictDeltaDelegate(IntPtr snapshotData, IntPtr baseline1Data, IntPtr baseline2Data, ref GhostDeltaPredictor predictor);
        public delegate void DeserializeDelegate(IntPtr snapshotData, IntPtr baselineData, ref DataStreamReader reader,
            ref StreamCompressionModel compressionModel, IntPtr changeMaskData, int startOffset);

        public struct State
        {
            public ulong GhostFieldsHash;
            public ComponentType ComponentType;
            public int ComponentSize;
            public int SnapshotSize;
            public int ChangeMaskBits;
            public GhostPrefabType PrefabType;
            public GhostSendType SendMask;
            public SendToOwnerType SendToOwner;
            public ulong VariantHash;
            public int SerializationStrategyIndex;
            public int SerializesEnabledBit;
            public PortableFunctionPointer<PostSerializeDelegate> PostSerialize;
            public PortableFunctionPointer<SerializeDelegate> Serialize;
            public PortableFunctionPointer<CopyToFromSnapshotDelegate> CopyFromSnapshot;
            public PortableFunctionPointer<CopyToFromSnapshotDelegate> CopyToSnapshot;
            public PortableFunctionPointer<RestoreFromBackupDelegate> RestoreFromBackup;
            public PortableFunctionPointer<PredictDeltaDelegate> PredictDelta;
            public PortableFunctionPointer<DeserializeDelegate> Deserialize;
        }

        /// <summary>
        /// What the host hands CopyFromSnapshot for each entity: the snapshots around the
        /// interpolation point and the factor between them.
        /// </summary>
        public struct SnapshotInterpolationEntry
        {
            public IntPtr SnapshotBefore;
            public IntPtr SnapshotAfter;
            public float InterpolationFactor;
        }

        public static ref T TypeCast<T>(IntPtr data, int offset) where T : struct
            => ref System.Runtime.CompilerServices.Unsafe.AsRef<T>((byte*)data + offset);

        public static void CopyToChangeMask(IntPtr changeMaskData, uint value, int startOffset, int bits)
        {
            var mask = (uint*)changeMaskData;
            for (int i = 0; i < bits; ++i)
            {
                int bit = startOffset + i;
                if (((value >> i) & 1) != 0)
                    mask[bit >> 5] |= 1u << (bit & 31);
                else
                    mask[bit >> 5] &= ~(1u << (bit & 31));
            }
        }

        public static uint CopyFromChangeMask(IntPtr changeMaskData, int startOffset, int bits)
        {
            var mask = (uint*)changeMaskData;
            uint value = 0;
            for (int i = 0; i < bits; ++i)
                value |= ((mask[(startOffset + i) >> 5] >> ((startOffset + i) & 31)) & 1) << i;
            return value;
        }
    }

    public static unsafe class ComponentSerializationHelper<TComponent, TSnapshot, TSerializer>
        where TComponent : unmanaged, IComponentData
        where TSnapshot : unmanaged
        where TSerializer : unmanaged, IGhostSerializer
    {
        public static void CopyComponentsToSnapshot(IntPtr stateData, IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            IntPtr componentData, int componentStride, int count, TSerializer serializer)
        {
            for (int i = 0; i < count; ++i)
                serializer.CopyToSnapshot(GhostComponentSerializer.TypeCast<GhostSerializerState>(stateData, 0),
                    snapshotData + i * snapshotStride + snapshotOffset, componentData + i * componentStride);
        }

        /// <summary>
        /// snapshotData holds one SnapshotInterpolationEntry per entity, snapshotStride apart;
        /// snapshotOffset is the component's place in the snapshots they point to.
        /// </summary>
        public static void CopyComponentsFromSnapshot(IntPtr stateData, IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            IntPtr componentData, int componentStride, int count, TSerializer serializer)
        {
            for (int i = 0; i < count; ++i)
            {
                var entry = GhostComponentSerializer.TypeCast<GhostComponentSerializer.SnapshotInterpolationEntry>(snapshotData, i * snapshotStride);
                serializer.CopyFromSnapshot(GhostComponentSerializer.TypeCast<GhostDeserializerState>(stateData, 0), componentData + i * componentStride,
                    entry.InterpolationFactor, entry.InterpolationFactor, entry.SnapshotBefore + snapshotOffset, entry.SnapshotAfter + snapshotOffset);
            }
        }

        /// <summary>
        /// Copies the live components into their snapshots, then writes each entity against its
        /// baseline with the change mask calculated first.
        /// </summary>
        public static void SerializeComponents(TSerializer serializer, IntPtr stateData, IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            int maskOffsetInBits, IntPtr componentData, int count, IntPtr baselines, ref DataStreamWriter writer,
            in StreamCompressionModel compressionModel, IntPtr entityStartBit)
        {
            CopyComponentsToSnapshot(stateData, snapshotData, snapshotOffset, snapshotStride, componentData, UnsafeUtility.SizeOf<TComponent>(), count, serializer);
            SerializeSnapshots(serializer, snapshotData, snapshotOffset, snapshotStride, maskOffsetInBits, count, baselines, ref writer, compressionModel, entityStartBit, false);
        }

        /// <summary>
        /// Writes snapshots that are already copied, comparing and writing in one pass.
        /// </summary>
        public static void PostSerializeComponents(TSerializer serializer, IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            int maskOffsetInBits, int count, IntPtr baselines, ref DataStreamWriter writer, ref StreamCompressionModel compressionModel, IntPtr entityStartBit)
        {
            SerializeSnapshots(serializer, snapshotData, snapshotOffset, snapshotStride, maskOffsetInBits, count, baselines, ref writer, compressionModel, entityStartBit, true);
        }

        static void SerializeSnapshots(TSerializer serializer, IntPtr snapshotData, int snapshotOffset, int snapshotStride, int maskOffsetInBits,
            int count, IntPtr baselines, ref DataStreamWriter writer, in StreamCompressionModel compressionModel, IntPtr entityStartBit, bool combined)
        {
            var zeroBaseline = stackalloc byte[snapshotStride];
            var predictor = new GhostDeltaPredictor();
            for (int i = 0; i < count; ++i)
            {
                var snapshot = snapshotData + i * snapshotStride;
                var baseline = (IntPtr*)baselines + 3 * i;
                var startBit = (int*)entityStartBit + 2 * i;
                startBit[0] = writer.LengthInBits;
                if (baseline[0] != IntPtr.Zero && baseline[1] != IntPtr.Zero && baseline[2] != IntPtr.Zero)
                    serializer.SerializeWithPredictedBaseline(snapshot + snapshotOffset, baseline[0] + snapshotOffset, baseline[1] + snapshotOffset,
                        baseline[2] + snapshotOffset, ref predictor, snapshot, maskOffsetInBits, ref writer, compressionModel);
                else
                {
                    var baseline0 = (baseline[0] != IntPtr.Zero ? baseline[0] : (IntPtr)zeroBaseline) + snapshotOffset;
                    if (combined)
                        serializer.SerializeCombined(snapshot + snapshotOffset, baseline0, snapshot, maskOffsetInBits, ref writer, compressionModel);
                    else
                    {
                        serializer.CalculateChangeMask(snapshot + snapshotOffset, baseline0, snapshot, maskOffsetInBits);
                        serializer.Serialize(snapshot + snapshotOffset, baseline0, snapshot, maskOffsetInBits, ref writer, compressionModel);
                    }
                }
                startBit[1] = writer.LengthInBits - startBit[0];
            }
        }
    }
}
