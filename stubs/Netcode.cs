// Stand-in for the Unity host: the netcode types that src/ uses, the serializer interface it
// implements, the send rules, the delta predictor and the function pointer that holds a callback.
using System;
using Unity.Collections;

namespace Unity.Netcode
{
    public interface IGhostSerializer
    {
        int ChangeMaskSizeInBits { get; }
        bool HasGhostFields { get; }
        int SizeInSnapshot { get; }
        void CopyToSnapshot(in GhostSerializerState serializerState, IntPtr snapshot, IntPtr component);
        void CopyFromSnapshot(in GhostDeserializerState deserializerState, IntPtr component,
            float snapshotInterpolationFactor, float snapshotInterpolationFactorRaw, IntPtr snapshotBefore, IntPtr snapshotAfter);
        void CalculateChangeMask(IntPtr snapshot, IntPtr baseline, IntPtr changeMaskData, int startOffset);
        void PredictDelta(IntPtr snapshotData, IntPtr baseline1Data, IntPtr baseline2Data, ref GhostDeltaPredictor predictor);
        void SerializeWithPredictedBaseline(IntPtr snapshot, IntPtr baseline0, IntPtr baseline1, IntPtr baseline2, ref GhostDeltaPredictor predictor,
            IntPtr changeMaskData, int startOffset, ref DataStreamWriter writer, in StreamCompressionModel compressionModel);
        void SerializeCombined(IntPtr snapshot, IntPtr baseline, IntPtr changeMaskData, int startOffset,
            ref DataStreamWriter writer, in StreamCompressionModel compressionModel);
        void Serialize(IntPtr snapshot, IntPtr baseline, IntPtr changeMaskData, int startOffset,
            ref DataStreamWriter writer, in StreamCompressionModel compressionModel);
        void Deserialize(ref DataStreamReader reader, in StreamCompressionModel compressionModel, IntPtr changeMask, int startOffset, IntPtr snapshot, IntPtr baseline);
        void RestoreFromBackup(IntPtr component, IntPtr backup);
    }

    public struct GhostSerializerState { }

    public struct GhostDeserializerState { }

    /// <summary>
    /// Linear estimate from the two latest baselines, which the host keeps one tick apart.
    /// </summary>
    public struct GhostDeltaPredictor
    {
        /// <summary>
        /// Here baseline2 and the ticks play no part; the Netcode for Entities predictor is built
        /// from the baselines' ticks and scales the step by their spacing.
        /// </summary>
        public long PredictLong(long baseline0, long baseline1, long baseline2) => unchecked(baseline0 + (baseline0 - baseline1));
    }

    public enum GhostPrefabType
    {
        All = 7,
    }

    [Flags]
    public enum GhostSendType
    {
        OnlyInterpolatedClients = 1,
        AllClients = 3,
    }

    public enum SendToOwnerType
    {
        All = 3,
    }

    public struct PortableFunctionPointer<T> where T : Delegate
    {
        /// <summary>
        /// Here Ptr is the managed delegate itself; in the package it is a Burst
        /// FunctionPointer&lt;T&gt;.
        /// </summary>
        public readonly T Ptr;

        public PortableFunctionPointer(T executeDelegate) => Ptr = executeDelegate;
    }
}
