/*
 * Turns the packed model file into a dictionary of models keyed by name. Load checks a four-byte
 * magic and the version, then reads two pool sections, float and int, each as a list of (length,
 * stride) heads plus one block of byte planes; ReadPlanes rebuilds the 32-bit words and Undelta
 * restores each pool before it is copied out as arrays. The model records that follow refer to
 * pool arrays only by index, so both pools must be fully built before any model is read. The file
 * must be consumed exactly, or loading fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace ReanimatedMadaraMod
{
    /// <summary>
    /// Reads the packed model file: magic and version, then a float pool and an int pool stored as
    /// little-endian byte planes with per-channel delta encoding, then the named models with their bones,
    /// meshes (arrays taken from the pools) and baked clips (each channel constant or a pool array).
    /// </summary>
    public static class RMadaraPack
    {
        public static Dictionary<string, ModelData> Load(string file)
        {
            // The whole file is read into memory so the final position check can compare against
            // its exact length.
            byte[] img = File.ReadAllBytes(file);
            // BinaryReader.ReadString reads a length-prefixed string, decoded here as UTF-8.
            using (var r = new BinaryReader(new MemoryStream(img, writable: false), Encoding.UTF8))
            {
                // The magic bytes are compared one at a time, and the || short-circuits, so
                // reading stops at the first mismatch.
                if (r.ReadByte() != 'H' || r.ReadByte() != 'Z' || r.ReadByte() != 'P' || r.ReadByte() != '1')
                    throw new InvalidDataException("RMadaraModels.bin: bad magic");
                int version = r.ReadInt32();
                if (version != 1) throw new InvalidDataException("RMadaraModels.bin: version " + version);

                // Both head lists come before both plane blocks (float heads, int heads, float
                // words, int words), so this order must match the file.
                ReadHeads(r, out var planeLen, out var planeStride);
                ReadHeads(r, out var indexLen, out var indexStride);
                uint[] planes = ReadPlanes(r);
                uint[] indices = ReadPlanes(r);

                // Pools lie back to back in one word array and o is the running offset of the
                // current pool; the heads' lengths must add up to no more than the words read, or
                // the indexing below throws.
                float[][] fPool = new float[planeLen.Length][];
                int o = 0;
                for (int i = 0; i < planeLen.Length; i++)
                {
                    // Undelta works on the raw bit patterns and must run before BlockCopy, which
                    // reinterprets each 4-byte word as a float without conversion.
                    Undelta(planes, o, planeLen[i], planeStride[i]);
                    var a = new float[planeLen[i]];
                    Buffer.BlockCopy(planes, o * 4, a, 0, planeLen[i] * 4);
                    fPool[i] = a;
                    o += planeLen[i];
                }
                int[][] iPool = new int[indexLen.Length][];
                o = 0;
                for (int i = 0; i < indexLen.Length; i++)
                {
                    // Int pools take the same path, with the restored bits reinterpreted as int.
                    Undelta(indices, o, indexLen[i], indexStride[i]);
                    var a = new int[indexLen[i]];
                    Buffer.BlockCopy(indices, o * 4, a, 0, indexLen[i] * 4);
                    iPool[i] = a;
                    o += indexLen[i];
                }

                var models = new Dictionary<string, ModelData>();
                int n = r.ReadInt32();
                for (int m = 0; m < n; m++)
                {
                    string name = r.ReadString();
                    var data = new ModelData();
                    data.bones = new BoneData[r.ReadInt32()];
                    for (int b = 0; b < data.bones.Length; b++)
                    {
                        // Each bone stores its parent as an int index, then a rest pose of
                        // position (3), rotation (4) and scale (3) floats.
                        var bone = new BoneData { name = r.ReadString(), parent = r.ReadInt32() };
                        bone.rest = new PoseData { p = Floats(r, 3), q = Floats(r, 4), s = Floats(r, 3) };
                        data.bones[b] = bone;
                    }
                    data.meshes = new MeshData[r.ReadInt32()];
                    for (int s = 0; s < data.meshes.Length; s++)
                    {
                        var mesh = new MeshData { name = r.ReadString() };
                        // A non-zero flag byte means a texture name follows; otherwise texture
                        // stays unset.
                        if (r.ReadByte() != 0) mesh.texture = r.ReadString();
                        // The colour is a count followed by that many floats.
                        mesh.color = Floats(r, r.ReadInt32());
                        // A negative index means the array is absent and gives null. PoolF and
                        // PoolI return the pool array itself, so meshes naming the same index
                        // share one array.
                        mesh.v = PoolF(fPool, r.ReadInt32());
                        mesh.n = PoolF(fPool, r.ReadInt32());
                        mesh.uv = PoolF(fPool, r.ReadInt32());
                        mesh.bw = PoolF(fPool, r.ReadInt32());
                        mesh.bi = PoolI(iPool, r.ReadInt32());
                        mesh.tri = PoolI(iPool, r.ReadInt32());
                        data.meshes[s] = mesh;
                    }
                    data.clips = new ClipData[r.ReadInt32()];
                    for (int c = 0; c < data.clips.Length; c++)
                    {
                        var clip = new ClipData { name = r.ReadString(), duration = r.ReadSingle(), loop = r.ReadByte() != 0 };
                        int frameCount = r.ReadInt32(), tracks = r.ReadInt32();
                        clip.frames = new FrameData[frameCount];
                        for (int f = 0; f < frameCount; f++)
                        {
                            // Every frame and its per-bone arrays are allocated first, because the
                            // file stores animation track by track and channel by channel while
                            // memory is indexed frame by frame.
                            var frame = new FrameData { bones = new PoseData[tracks] };
                            for (int b = 0; b < tracks; b++) frame.bones[b] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                            clip.frames[f] = frame;
                        }
                        // Each track has ten channels: 0-2 go to position, 3-6 to rotation and 7-9
                        // to scale; for example ch 5 writes q[2] and ch 8 writes s[1].
                        for (int b = 0; b < tracks; b++)
                            for (int ch = 0; ch < 10; ch++)
                            {
                                // Mode 0 is followed by one float used for every frame; any other
                                // mode byte is followed by a float pool index whose array must
                                // hold exactly one value per frame.
                                byte mode = r.ReadByte();
                                float konst = 0f;
                                float[] pool = null;
                                if (mode == 0) konst = r.ReadSingle();
                                else
                                {
                                    pool = fPool[r.ReadInt32()];
                                    if (pool.Length != frameCount) throw new InvalidDataException("RMadaraModels.bin: track length " + clip.name);
                                }
                                for (int f = 0; f < frameCount; f++)
                                {
                                    var pose = clip.frames[f].bones[b];
                                    float v = pool == null ? konst : pool[f];
                                    if (ch < 3) pose.p[ch] = v;
                                    else if (ch < 7) pose.q[ch - 3] = v;
                                    else pose.s[ch - 7] = v;
                                }
                            }
                        data.clips[c] = clip;
                    }
                    // A repeated model name replaces the earlier entry.
                    models[name] = data;
                }
                // Unread bytes mean the layout did not match, so the load fails instead of
                // returning partial data.
                if (r.BaseStream.Position != img.Length) throw new InvalidDataException("RMadaraModels.bin: trailing bytes");
                return models;
            }
        }

        /// <summary>
        /// A head list is a count followed by that many interleaved (length, stride) pairs.
        /// </summary>
        private static void ReadHeads(BinaryReader r, out int[] len, out int[] stride)
        {
            int n = r.ReadInt32();
            len = new int[n];
            stride = new int[n];
            for (int i = 0; i < n; i++) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); }
        }

        /// <summary>
        /// Reads a count n and then 4n bytes stored as four planes of n bytes: the first plane
        /// holds every word's lowest byte, the last its highest. For n = 2, bytes a0 a1 b0 b1 c0 c1
        /// d0 d1 give w[0] = a0 | b0&lt;&lt;8 | c0&lt;&lt;16 | d0&lt;&lt;24.
        /// </summary>
        private static uint[] ReadPlanes(BinaryReader r)
        {
            int n = r.ReadInt32();
            byte[] b = r.ReadBytes(n * 4);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is caught here.
            if (b.Length != n * 4) throw new EndOfStreamException("RMadaraModels.bin");
            var w = new uint[n];
            for (int i = 0; i < n; i++)
                w[i] = b[i] | ((uint)b[n + i] << 8) | ((uint)b[2 * n + i] << 16) | ((uint)b[3 * n + i] << 24);
            return w;
        }

        /// <summary>Running-sum one channel's planes back to absolute bit patterns (stride = channel width).</summary>
        private static void Undelta(uint[] w, int start, int length, int stride)
        {
            // A stride of zero or less leaves the pool as stored.
            if (stride <= 0) return;
            // Each word adds the word one stride before it, which is already restored, so every
            // interleaved component sums only its own deltas: with stride 3, w[start+3] +=
            // w[start], then w[start+6] += w[start+3].
            for (int i = start + stride; i < start + length; i++) w[i] += w[i - stride];
        }

        private static float[] Floats(BinaryReader r, int n)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadSingle();
            return a;
        }

        private static float[] PoolF(float[][] pool, int index) { return index < 0 ? null : pool[index]; }
        private static int[] PoolI(int[][] pool, int index) { return index < 0 ? null : pool[index]; }
    }
}
