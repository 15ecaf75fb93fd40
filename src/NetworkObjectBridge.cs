/*
 * Replicates one 64-bit value of a networked component by copying it into an 8-byte snapshot,
 * comparing it with a baseline to set a single change-mask bit, and writing or reading a packed
 * delta against that baseline only when the bit is set. GetState builds a static State holding
 * sizes, send rules and hashes, and SetupFunctionPointers fills its callback slots with the static
 * AOT_ wrappers, which in turn call the instance methods. The serializer struct has no fields, so
 * each wrapper builds a default instance and all shared data lives in the two statics. Snapshot
 * reads and backup restores copy the value straight across without blending.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Netcode;
using Unity.Netcode.LowLevel.Unsafe;
using Unity.Scripting.LifecycleManagement;

namespace Unity_Netcode_Runtime_Generated_Unity_Netcode
{
    /// <summary>
    /// Implements IGhostSerializer for the identifier component with no instance fields, so any
    /// new() instance behaves the same; BurstCompile on the struct lets Burst compile the static
    /// entry points below.
    /// </summary>
    [BurstCompile]
    public struct Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer : IGhostSerializer
    {
        /// <summary>
        /// Static entry point for the post-serialize pass, registered as state.PostSerialize;
        /// MonoPInvokeCallback keeps it usable as a native callback on ahead-of-time platforms, and
        /// DisableDirectCall keeps Burst from setting up direct managed calls to it.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.PostSerializeDelegate))]
        private static unsafe void AOT_PostSerialize(IntPtr snapshotData, int snapshotOffset, int snapshotStride, int maskOffsetInBits,
            int count, IntPtr baselines, ref DataStreamWriter writer, ref StreamCompressionModel compressionModel, IntPtr entityStartBit)
        {
            // Forwards the batch of count entities, laid out snapshotStride bytes apart starting
            // at snapshotOffset, to the shared helper, which is typed on this component, this
            // Snapshot layout and this serializer.
            ComponentSerializationHelper<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer.Snapshot,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer>.PostSerializeComponents(
                new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer(),
                snapshotData, snapshotOffset, snapshotStride, maskOffsetInBits, count, baselines, ref writer, ref compressionModel, entityStartBit);
        }
        /// <summary>
        /// Entry point for serializing a batch, registered as state.Serialize in
        /// SetupFunctionPointers.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.SerializeDelegate))]
        private static unsafe void AOT_Serialize([NoAlias]IntPtr stateData, IntPtr snapshotData, int snapshotOffset, int snapshotStride, int maskOffsetInBits,
            IntPtr componentData, int count, IntPtr baselines, ref DataStreamWriter writer, ref StreamCompressionModel compressionModel, IntPtr entityStartBit)
        {
            // Unlike the post-serialize path, this also passes componentData and stateData, so the
            // helper receives live component memory as well as snapshot memory.
            ComponentSerializationHelper<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer.Snapshot,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer>.SerializeComponents(
            new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer(),
            stateData,
            snapshotData, snapshotOffset, snapshotStride, maskOffsetInBits,
            componentData, count, baselines, ref writer, compressionModel, entityStartBit);
        }
        /// <summary>
        /// Entry point registered as state.CopyToSnapshot; it shares its delegate type with
        /// AOT_CopyFromSnapshot, so the two differ only in copy direction.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.CopyToFromSnapshotDelegate))]
        private static unsafe void AOT_CopyToSnapshot(IntPtr stateData,
            IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            IntPtr componentData, int componentStride, int count)
        {
            // componentStride gives the spacing of consecutive components in componentData and
            // snapshotStride the spacing in the snapshot buffer; both must match the real layouts,
            // or one entity's bytes are read as another's.
            ComponentSerializationHelper<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer.Snapshot,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer>.CopyComponentsToSnapshot(
                stateData,
                snapshotData, snapshotOffset, snapshotStride,
                componentData, componentStride, count, new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer());
        }
        /// <summary>
        /// Entry point registered as state.CopyFromSnapshot, the client-side direction from
        /// snapshot memory into components.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.CopyToFromSnapshotDelegate))]
        private static unsafe void AOT_CopyFromSnapshot(IntPtr stateData,
            IntPtr snapshotData, int snapshotOffset, int snapshotStride,
            IntPtr componentData, int componentStride, int count)
        {
            // Same arguments as the copy-to path; only the helper method differs, so the direction
            // depends on which helper is called.
            ComponentSerializationHelper<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer.Snapshot,
                Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer>.CopyComponentsFromSnapshot(
                stateData,
                snapshotData, snapshotOffset, snapshotStride,
                componentData, componentStride, count, new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer());
        }
        /// <summary>
        /// Entry point registered as state.RestoreFromBackup; it works on one component rather than
        /// a batch.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.RestoreFromBackupDelegate))]
        private static unsafe void AOT_RestoreFromBackup(IntPtr componentData, IntPtr backupData)
        {
            // A default instance is enough because the struct carries no state; the call copies
            // the backed-up value over the live component.
            new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer().RestoreFromBackup(componentData, backupData);
        }
        /// <summary>
        /// Entry point registered as state.PredictDelta; it rewrites the snapshot in place with a
        /// value predicted from the two baselines.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.PredictDeltaDelegate))]
        private static unsafe void AOT_PredictDelta(IntPtr snapshotData, IntPtr baseline1Data, IntPtr baseline2Data, ref GhostDeltaPredictor predictor)
        {
            new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer().PredictDelta(snapshotData, baseline1Data, baseline2Data, ref predictor);
        }
        /// <summary>
        /// Entry point registered as state.Deserialize; it needs no unsafe context because it only
        /// passes IntPtrs on.
        /// </summary>
        [BurstCompile(DisableDirectCall = true)]
        [AOT.MonoPInvokeCallback(typeof(GhostComponentSerializer.DeserializeDelegate))]
        private static void AOT_Deserialize(IntPtr snapshotData, IntPtr baselineData, ref DataStreamReader reader, ref StreamCompressionModel compressionModel, IntPtr changeMaskData, int startOffset)
        {
            // The argument order differs from the delegate: reader, model and mask come first and
            // the snapshot and baseline pointers last, to match Deserialize below.
            new Unity_Netcode_Runtime_Generated_Unity_Netcode_NetworkObjectBridge_NetworkObjectBridge_NetworkObjectId_GenGhostComponentSerializer().Deserialize(ref reader, compressionModel, changeMaskData, startOffset, snapshotData, baselineData);
        }

        /// <summary>
        /// One bit covers the single field, and it has to match the one bit read and written at
        /// startOffset by CalculateChangeMask, SerializeCombined and Deserialize.
        /// </summary>
        public int ChangeMaskSizeInBits => ChangeMaskBits;
        /// <summary>
        /// Reports that there is a ghost field to replicate, namely m_Value in Snapshot.
        /// </summary>
        public bool HasGhostFields => true;
        /// <summary>
        /// Resolves to 8 bytes, since Snapshot holds only one ulong.
        /// </summary>
        public int SizeInSnapshot => UnsafeUtility.SizeOf<Snapshot>();
        /// <summary>
        /// Per-entity snapshot layout: the value is stored raw, with no quantization, so a round
        /// trip returns it bit for bit.
        /// </summary>
        internal struct Snapshot
        {
            public ulong m_Value;
        }

        /// <summary>
        /// Server-side copy of the live value into the snapshot; the value is copied unchanged, so
        /// the snapshot holds exactly the component's m_Value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void CopyToSnapshotGenerated(in GhostSerializerState serializerState,
            ref Snapshot snapshot, ref NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen component)
        {
            snapshot.m_Value = component.m_Value;
        }
        /// <summary>
        /// Client-side read: the value is taken from snapshotBefore alone, so it switches between
        /// snapshots without blending, whatever the interpolation factors are.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void CopyFromSnapshotGenerated(in GhostDeserializerState deserializerState,
            ref NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen component, float snapshotInterpolationFactor, float snapshotInterpolationFactorRaw,
            ref Snapshot snapshotBefore, ref Snapshot snapshotAfter)
        {
            component.m_Value = snapshotBefore.m_Value;
        }

        /// <summary>
        /// Copies the backed-up value back over the live component, undoing any change made to it
        /// since the backup was taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void RestoreFromBackupGenerated(ref NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen component, ref NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen backup)
        {
            component.m_Value = backup.m_Value;
        }
        /// <summary>
        /// Replaces snapshot.m_Value with the predictor's estimate from the snapshot and two
        /// earlier baselines, so that a later delta against this estimate stays small when the
        /// value moves steadily.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void PredictDeltaGenerated(ref Snapshot snapshot, ref Snapshot baseline1, ref Snapshot baseline2, ref GhostDeltaPredictor predictor)
        {
            // The ulong is cast to long in an unchecked context, which keeps all 64 bits:
            // 18446744073709551615 goes in as -1 and the cast back returns the same ulong, so
            // nothing is lost by passing through the signed predictor.
            // This overwrites the caller's snapshot; in SerializeWithPredictedBaseline that
            // snapshot is a local copy, so the stored baseline is left untouched.
            snapshot.m_Value = (ulong) predictor.PredictLong(
            (long)snapshot.m_Value, (long)baseline1.m_Value,
            (long)baseline2.m_Value);
        }
        /// <summary>
        /// Stores one change-mask bit at startOffset: 1 when the value differs from the baseline
        /// and 0 when it is equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void CalculateChangeMaskGenerated(ref Snapshot snapshot, ref Snapshot baseline, [NoAlias]IntPtr changeMaskData,
            int startOffset)
        {
            // Example: snapshot 1001 against baseline 1000 gives 1, while 1000 against 1000
            // gives 0.
            uint changed = (snapshot.m_Value != baseline.m_Value) ? 1U : 0U;
            GhostComponentSerializer.CopyToChangeMask(changeMaskData, changed, startOffset, ChangeMaskBits);
        }
        /// <summary>
        /// Writes the value only when its change-mask bit, set earlier by CalculateChangeMask, is
        /// on; an unchanged value writes nothing in this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void SerializeGenerated(ref Snapshot snapshot, ref Snapshot baseline, [NoAlias]IntPtr changeMaskData, int startOffset,
            ref DataStreamWriter writer, [ReadOnly] in StreamCompressionModel compressionModel)
        {
            // Reads back the single bit at startOffset; only bit 0 of the result is tested.
            var fieldMask =
            GhostComponentSerializer.CopyFromChangeMask(changeMaskData, startOffset, ChangeMaskBits);
            if ((fieldMask & (1 << 0)) != 0)
            {
                // The delta is taken against baseline.m_Value and packed with compressionModel, so
                // the reader needs the same baseline and model to recover the value.
                writer.WritePackedULongDelta(snapshot.m_Value, baseline.m_Value, compressionModel);
            }
        }
        /// <summary>
        /// Does the CalculateChangeMask comparison and the Serialize write in one pass and then
        /// stores the bit, so the mask and the written data come from the same comparison and
        /// cannot disagree.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void SerializeCombinedGenerated(ref Snapshot snapshot, ref Snapshot baseline, [NoAlias]IntPtr changeMaskData, int startOffset,
            ref DataStreamWriter writer, [ReadOnly] in StreamCompressionModel compressionModel)
        {
            uint changed = (snapshot.m_Value != baseline.m_Value) ? 1U : 0U;
            // Here the bit tested is the fresh comparison result, not a value read back from the
            // mask as in SerializeGenerated.
            if ((changed & (1 << 0)) != 0)
            {
                writer.WritePackedULongDelta(snapshot.m_Value, baseline.m_Value, compressionModel);
            }
            // The bit is stored after the write; a 0 stored with nothing written is exactly the
            // case the reader's else branch handles.
            GhostComponentSerializer.CopyToChangeMask(changeMaskData, changed, startOffset, ChangeMaskBits);
        }
        /// <summary>
        /// Mirror of SerializeGenerated: the same bit decides whether a packed delta is read, so
        /// reader and writer stay in step on the stream.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void DeserializeGenerated(ref DataStreamReader reader, in StreamCompressionModel compressionModel,
            IntPtr changeMaskData, int startOffset, ref Snapshot snapshot, ref Snapshot baseline)
        {
            var fieldMask =
            GhostComponentSerializer.CopyFromChangeMask(changeMaskData, startOffset, ChangeMaskBits);
            // Reading when nothing was written, or skipping a value that was written, would shift
            // every later read in the stream.
            if ((fieldMask & (1 << 0)) != 0)
            {
                // Example: a baseline of 1000 and a written delta for 1001 yields 1001.
                snapshot.m_Value = reader.ReadPackedULongDelta(baseline.m_Value, compressionModel);
            }
            else
            {
                // An unchanged value is rebuilt from the baseline, so the snapshot is fully
                // populated after either branch.
                snapshot.m_Value = baseline.m_Value;
            }
        }

        /// <summary>
        /// Copy ghost fields from <see cref="component"/> to <see cref="snapshot"/>. Used on server.
        /// </summary>
        /// <param name="serializerState"></param>
        /// <param name="snapshot">Target to copy to, a void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="component">Source data to be copied from, an NetworkObjectBridge_NetworkObjectId_Gen struct</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void CopyToSnapshot(in GhostSerializerState serializerState, [NoAlias]IntPtr snapshot, [NoAlias, ReadOnly]IntPtr component)
        {
            // Reinterprets both raw pointers at offset 0 as the snapshot and component types; the
            // caller must pass memory with those layouts, because no check is made here.
            CopyToSnapshotGenerated(serializerState, ref GhostComponentSerializer.TypeCast<Snapshot>(snapshot, 0), ref GhostComponentSerializer.TypeCast<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen>(component, 0));
        }
        /// <summary>
        /// Copy ghost fields from <see cref="snapshotBefore"/> and <see cref="snapshotAfter"/> to <see cref="component"/> by interpolating with the InterpolationFactor. Used on client.
        /// </summary>
        /// <param name="deserializerState"></param>
        /// <param name="component">Target to copy to, a void* ptr to NetworkObjectBridge_NetworkObjectId_Gen data (use UnsafeUtility.AsRef)</param>
        /// <param name="snapshotInterpolationFactor">Interpolation Factor over snapshots [0..1]</param>
        /// <param name="snapshotInterpolationFactorRaw">Interpolation Factor over snapshots [0..1]</param>
        /// <param name="snapshotBefore">Ghost data from the snapshot before, a void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="snapshotAfter">Ghost data from the snapshot after, a void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void CopyFromSnapshot(in GhostDeserializerState deserializerState, [NoAlias]IntPtr component,
            float snapshotInterpolationFactor, float snapshotInterpolationFactorRaw, [NoAlias, ReadOnly]IntPtr snapshotBefore, [NoAlias, ReadOnly]IntPtr snapshotAfter)
        {
            // snapshotAfter is cast and passed along like snapshotBefore, but only snapshotBefore
            // feeds the result.
            CopyFromSnapshotGenerated(deserializerState, ref GhostComponentSerializer.TypeCast<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen>(component, 0), snapshotInterpolationFactor, snapshotInterpolationFactorRaw, ref GhostComponentSerializer.TypeCast<Snapshot>(snapshotBefore, 0), ref GhostComponentSerializer.TypeCast<Snapshot>(snapshotAfter, 0));
        }
        /// <summary>
        /// Calculate a bitmask of the changed fields, with true meaning are different
        /// </summary>
        /// <param name="snapshot">This snapshot, a void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline">The baseline (previous) snapshot used for difference calculations, a void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="changeMaskData">A void* which points to the changemask</param>
        /// <param name="startOffset">the start offset of the change mask</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void CalculateChangeMask([NoAlias, ReadOnly]IntPtr snapshot, [NoAlias, ReadOnly]IntPtr baseline, [NoAlias]IntPtr changeMaskData, int startOffset)
        {
            // Both pointers are read as Snapshot, so baseline must point to a snapshot in this
            // layout, not to a component.
            CalculateChangeMaskGenerated(ref GhostComponentSerializer.TypeCast<Snapshot>(snapshot, 0), ref GhostComponentSerializer.TypeCast<Snapshot>(baseline, 0), changeMaskData, startOffset);
        }

        /// <summary>
        /// Predict Snapshot Delta
        /// </summary>
        /// <param name="snapshotData">Snapshot data pointer, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline1Data">Snapshot data from the delta before, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline2Data">Snapshot data from the delta before the delta before, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="predictor"><see cref="GhostDeltaPredictor"/></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void PredictDelta([NoAlias]IntPtr snapshotData, [NoAlias]IntPtr baseline1Data, [NoAlias]IntPtr baseline2Data, ref GhostDeltaPredictor predictor)
        {
            // These refs alias the caller's memory, so the prediction is written straight into
            // snapshotData.
            ref var snapshot = ref GhostComponentSerializer.TypeCast<Snapshot>(snapshotData, 0);
            ref var baseline1 = ref GhostComponentSerializer.TypeCast<Snapshot>(baseline1Data, 0);
            ref var baseline2 = ref GhostComponentSerializer.TypeCast<Snapshot>(baseline2Data, 0);
            PredictDeltaGenerated(ref snapshot, ref baseline1, ref baseline2, ref predictor);
        }
        /// <summary>
        /// Serialize Snapshot Delta with a predicted baseline
        /// </summary>
        /// <param name="snapshot">Snapshot data pointer, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline0">Snapshot from the delta before, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline1">Snapshot data from the delta before the delta before, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline2">Snapshot data from the delta before the delta before the delta before, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="predictor"><see cref="GhostDeltaPredictor"/></param>
        /// <param name="changeMaskData">A void* ptr which points to the change maskdata</param>
        /// <param name="startOffset">The start offset in the change mask</param>
        /// <param name="writer"><see cref="DataStreamWriter"/></param>
        /// <param name="compressionModel">The compression model, <see cref="StreamCompressionModel"/></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void SerializeWithPredictedBaseline([NoAlias, ReadOnly]IntPtr snapshot, [NoAlias, ReadOnly]IntPtr baseline0, [NoAlias, ReadOnly]IntPtr baseline1, [NoAlias, ReadOnly]IntPtr baseline2, ref GhostDeltaPredictor predictor,
            [NoAlias, ReadOnly]IntPtr changeMaskData, int startOffset, ref DataStreamWriter writer, [ReadOnly] in StreamCompressionModel compressionModel)
        {
            // Assigning the ref result to a plain local copies the struct, so the prediction
            // changes only the copy and baseline0 stays as it was.
            Snapshot predictedBaseline = GhostComponentSerializer.TypeCast<Snapshot>(baseline0, 0);
            // baseline1 and baseline2 feed the predictor, and the copy of baseline0 is the value
            // that gets predicted and overwritten.
            PredictDeltaGenerated(ref predictedBaseline, ref GhostComponentSerializer.TypeCast<Snapshot>(baseline1, 0), ref GhostComponentSerializer.TypeCast<Snapshot>(baseline2, 0), ref predictor);
            // The snapshot is then delta-written against the predicted value rather than
            // baseline0, and the change bit reflects that comparison; decoding therefore needs the
            // same predicted value on the reading side.
            SerializeCombinedGenerated(ref GhostComponentSerializer.TypeCast<Snapshot>(snapshot, 0), ref predictedBaseline, changeMaskData, startOffset, ref writer, compressionModel);
        }
        /// <summary>
        /// Compare the snapshot with the baseline, serialize the delta in one go and update the changeMask to reflect the fields changed
        /// </summary>
        /// <param name="snapshot">Snapshot data pointer, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline">Snapshot of the baseline for the delta, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="changeMaskData">A void* ptr which points to the change maskdata</param>
        /// <param name="startOffset">The start offset in the change mask</param>
        /// <param name="writer"><see cref="DataStreamWriter"/></param>
        /// <param name="compressionModel">The compression model, <see cref="StreamCompressionModel"/></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void SerializeCombined([NoAlias, ReadOnly]IntPtr snapshot, [NoAlias, ReadOnly]IntPtr baseline, [NoAlias, ReadOnly]IntPtr changeMaskData, int startOffset,
            ref DataStreamWriter writer, [ReadOnly] in StreamCompressionModel compressionModel)
        {
            // Stores the change bit as well as writing the data, so no earlier CalculateChangeMask
            // call is needed on this path.
            SerializeCombinedGenerated(ref GhostComponentSerializer.TypeCast<Snapshot>(snapshot, 0), ref GhostComponentSerializer.TypeCast<Snapshot>(baseline, 0), changeMaskData, startOffset, ref writer, compressionModel);
        }
        /// <summary>
        /// Compare the snapshot with the baseline, serialize the delta in one go based on a previously calculated changemask
        /// </summary>
        /// <param name="snapshot">Snapshot data pointer, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline">Snapshot of the baseline for the delta, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="changeMaskData">A void* ptr which points to the change maskdata</param>
        /// <param name="startOffset">The start offset in the change mask</param>
        /// <param name="writer"><see cref="DataStreamWriter"/></param>
        /// <param name="compressionModel">The compression model, <see cref="StreamCompressionModel"/></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Serialize([NoAlias, ReadOnly]IntPtr snapshot, [NoAlias, ReadOnly]IntPtr baseline,
            [NoAlias, ReadOnly]IntPtr changeMaskData, int startOffset, ref DataStreamWriter writer, [ReadOnly] in StreamCompressionModel compressionModel)
        {
            // Reads the bit instead of computing it, so CalculateChangeMask with the same snapshot
            // and baseline has to run first for the write to reflect the real difference.
            SerializeGenerated(ref GhostComponentSerializer.TypeCast<Snapshot>(snapshot, 0), ref GhostComponentSerializer.TypeCast<Snapshot>(baseline, 0), changeMaskData, startOffset, ref writer, compressionModel);
        }
        /// <summary>
        /// Deserialize the snapshot delta, based on a changemask in one go
        /// </summary>
        /// <param name="reader"><see cref="DataStreamReader"/></param>
        /// <param name="compressionModel">The compression model, <see cref="StreamCompressionModel"/></param>
        /// <param name="changeMask">A void* ptr which points to the change maskdata</param>
        /// <param name="startOffset">The start offset in the change mask</param>
        /// <param name="snapshot">Snapshot data pointer, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        /// <param name="baseline">Snapshot of the baseline for the delta, void* ptr to Snapshot data (use UnsafeUtility.AsRef)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Deserialize(ref DataStreamReader reader, in StreamCompressionModel compressionModel, IntPtr changeMask, int startOffset, [NoAlias]IntPtr snapshot, [NoAlias, ReadOnly]IntPtr baseline)
        {
            // snapshot is written and baseline is only read; the bit at startOffset must already
            // hold the value the writer used.
            DeserializeGenerated(ref reader, compressionModel, changeMask, startOffset, ref GhostComponentSerializer.TypeCast<Snapshot>(snapshot, 0), ref GhostComponentSerializer.TypeCast<Snapshot>(baseline, 0));
        }
        /// <summary>
        /// Restore a component from a given backup, does not restore for example temporary, overlapped/predicted ownership.
        /// </summary>
        /// <param name="component">Target to copy to, a void* ptr to NetworkObjectBridge_NetworkObjectId_Gen data (use UnsafeUtility.AsRef)</param>
        /// <param name="backup">The backup to copy from, a void* ptr to NetworkObjectBridge_NetworkObjectId_Gen data (use UnsafeUtility.AsRef)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RestoreFromBackup([NoAlias]IntPtr component, [NoAlias, ReadOnly]IntPtr backup)
        {
            // Both pointers are read as the component type rather than as Snapshot, because
            // backups hold component data.
            RestoreFromBackupGenerated(ref GhostComponentSerializer.TypeCast<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen>(component, 0), ref GhostComponentSerializer.TypeCast<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen>(backup, 0));
        }

        /// <summary>
        /// Single source for the mask width, used by ChangeMaskSizeInBits, by the registered State
        /// and by the change-mask reads and writes.
        /// </summary>
        private const int ChangeMaskBits = 1;
        /// <summary>
        /// Becomes true only after SetupFunctionPointers succeeds; while it is false, each GetState
        /// call rebuilds s_State.
        /// </summary>
        [NoAutoStaticsCleanup]
        private static bool s_StateInitialized;
        /// <summary>
        /// Registration data returned by GetState, shared by every caller once setup has succeeded.
        /// </summary>
        [NoAutoStaticsCleanup]
        private static GhostComponentSerializer.State s_State;

        /// <summary>
        /// Builds the State on first use and returns the cached one on later calls; if the calling
        /// world lacks the required flags, the flag stays false and a later call from a suitable
        /// world tries again.
        /// </summary>
        internal static GhostComponentSerializer.State GetState(ref SystemState state)
        {
            if (!s_StateInitialized)
            {
                // The hash values are kept exactly as given; the send settings cover all clients
                // and interpolated clients, and the component is also sent to owners.
                s_State = new GhostComponentSerializer.State
                {
                    GhostFieldsHash = 7650630909411222982,
                    ComponentType = ComponentType.ReadWrite<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen>(),
                    ComponentSize = UnsafeUtility.SizeOf<NetworkObjectBridge.NetworkObjectBridge_NetworkObjectId_Gen>(),
                    SnapshotSize = UnsafeUtility.SizeOf<Snapshot>(),
                    ChangeMaskBits = ChangeMaskBits,
                    PrefabType = GhostPrefabType.All,
                    SendMask = GhostSendType.AllClients | GhostSendType.OnlyInterpolatedClients,
                    SendToOwner = SendToOwnerType.All,
                    VariantHash = 11815362233657889988,
                    SerializationStrategyIndex = -1,
                    SerializesEnabledBit = 0,
                };
                // A zero-sized component has no bytes to copy, so its size is forced to 0 whatever
                // SizeOf returned.
                if (s_State.ComponentType.IsZeroSized)
                    s_State.ComponentSize = 0;
                // Because of |=, a failed setup leaves the flag false without undoing an earlier
                // success; s_State is still returned below, with its function-pointer fields left
                // unset.
                s_StateInitialized |= SetupFunctionPointers(ref s_State, ref state);
            }

            return s_State;
        }
        /// <summary>
        /// Fills the seven callback slots of state and reports whether it did so.
        /// </summary>
        private static bool SetupFunctionPointers(ref GhostComponentSerializer.State state, ref SystemState systemState)
        {
            // Each test requires Game together with one of ClientServer, Client or Server: for
            // example, flags Game|Client pass the second test, while Client without Game fails all
            // three and nothing is registered.
            if ((systemState.WorldUnmanaged.Flags & (WorldFlags.Game | WorldFlags.ClientServer)) == (WorldFlags.Game | WorldFlags.ClientServer) || (systemState.WorldUnmanaged.Flags & (WorldFlags.Game | WorldFlags.Client)) == (WorldFlags.Game | WorldFlags.Client) || (systemState.WorldUnmanaged.Flags & (WorldFlags.Game | WorldFlags.Server)) == (WorldFlags.Game | WorldFlags.Server))
            {
                // Each slot gets its matching static AOT_ wrapper; CopyFromSnapshot and
                // CopyToSnapshot share one delegate type, so swapping them would still compile but
                // would reverse the copy direction.
                state.PostSerialize = new PortableFunctionPointer<GhostComponentSerializer.PostSerializeDelegate>(AOT_PostSerialize);
                state.Serialize = new PortableFunctionPointer<GhostComponentSerializer.SerializeDelegate>(AOT_Serialize);
                state.CopyFromSnapshot = new PortableFunctionPointer<GhostComponentSerializer.CopyToFromSnapshotDelegate>(AOT_CopyFromSnapshot);
                state.CopyToSnapshot = new PortableFunctionPointer<GhostComponentSerializer.CopyToFromSnapshotDelegate>(AOT_CopyToSnapshot);
                state.RestoreFromBackup = new PortableFunctionPointer<GhostComponentSerializer.RestoreFromBackupDelegate>(AOT_RestoreFromBackup);
                state.PredictDelta = new PortableFunctionPointer<GhostComponentSerializer.PredictDeltaDelegate>(AOT_PredictDelta);
                state.Deserialize = new PortableFunctionPointer<GhostComponentSerializer.DeserializeDelegate>(AOT_Deserialize);
                // Returning true lets GetState mark the state as initialized.
                return true;
            }
            // Returning false makes GetState retry on later calls.
            return false;
        }
    }
}
