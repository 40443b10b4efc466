/*
 * Serializable containers for a model: bones linked by parent index, each with a rest pose; meshes
 * stored as flat number arrays with triangle indices; and named clips with a duration, a loop flag
 * and per-frame bone poses.
 */
using System;

namespace ReanimatedMadaraMod {
    [Serializable]
    public class PoseData {
        public float[] p, q, s;
    }

    [Serializable]
    public class BoneData {
        public string name;
        public int parent;
        public PoseData rest;
    }

    [Serializable]
    public class MeshData {
        public string name, texture;
        public float[] color, v, n, uv, bw;
        public int[] bi;
        public int[] tri;
    }

    [Serializable]
    public class FrameData {
        public PoseData[] bones;
    }

    [Serializable]
    public class ClipData {
        public string name;
        public float duration;
        public bool loop;
        public FrameData[] frames;
    }

    [Serializable]
    public class ModelData {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }
}
