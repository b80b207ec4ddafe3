/*
 * Defines the binary motion bank and skin mesh formats, reads them from streams, and samples their
 * clips. A bank holds a bone hierarchy with rest poses and named clips of evenly spaced frames,
 * each frame giving one position and one Euler rotation per bone; SkinMesh builds a Unity Mesh
 * whose bone count must match a given bank. Both readers check a four-byte magic and version 1,
 * validate counts, indices and ranges as they go, and report a truncated stream as
 * InvalidDataException. V3 carries positions and Euler angles everywhere and turns into Unity
 * types only where bones and meshes are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// Serializable, so it can sit in serialized fields such as the attachment rule offsets.
    /// </summary>
    [Serializable]
    public struct V3
    {
        public float x, y, z;
        public V3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static V3 operator *(V3 a, float d) { return new V3(a.x * d, a.y * d, a.z * d); }
        public static V3 Lerp(V3 a, V3 b, float t) { return new V3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
        // Each Euler angle turns the short way round.
        public static V3 LerpAngles(V3 a, V3 b, float t) { return new V3(LerpAngle(a.x, b.x, t), LerpAngle(a.y, b.y, t), LerpAngle(a.z, b.z, t)); }
        /// <summary>
        /// Example: from a = 350 to b = 10, (b - a) % 360 is -340, which becomes 20. At t 0.5 the
        /// result is 360; results are not brought back into [0, 360).
        /// </summary>
        private static float LerpAngle(float a, float b, float t)
        {
            float delta = (b - a) % 360f;
            if (delta > 180f) delta -= 360f; else if (delta < -180f) delta += 360f;
            return a + delta * t;
        }
        internal Vector3 ToVector() { return new Vector3(x, y, z); }
        /// <summary>
        /// Quaternion.Euler applies the z, then x, then y rotations, so banks must store angles in
        /// that convention.
        /// </summary>
        internal Quaternion ToRotation() { return Quaternion.Euler(x, y, z); }
        /// <summary>
        /// Reads x, y and z as three consecutive little-endian floats.
        /// </summary>
        internal static V3 Read(BinaryReader reader) { return new V3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    }

    public sealed class MotionBone
    {
        /// <summary>
        /// Parent is -1 for the root and otherwise an earlier bone's index; Position and Rotation
        /// are the local rest pose.
        /// </summary>
        internal MotionBone(string name, int parent, V3 position, V3 rotation) { Name = name; Parent = parent; Position = position; Rotation = rotation; }
        public string Name { get; }
        public int Parent { get; }
        public V3 Position { get; }
        public V3 Rotation { get; }
    }

    public sealed class MotionCue
    {
        /// <summary>
        /// Time is a fraction of the cycle in [0, 1), checked when the bank is read.
        /// </summary>
        internal MotionCue(string name, float time) { Name = name; Time = time; }
        public string Name { get; }
        public float Time { get; }
    }

    public sealed class MotionClip
    {
        /// <summary>
        /// Indexed first by frame, then by bone.
        /// </summary>
        private readonly V3[][] framePositions, frameRotations;
        internal MotionClip(string name, float seconds, V3[][] positions, V3[][] rotations, MotionCue[] cues)
        {
            Name = name; Seconds = seconds; framePositions = positions; frameRotations = rotations; Cues = cues;
        }
        public string Name { get; }
        public float Seconds { get; }
        public MotionCue[] Cues { get; }

        /// <summary>
        /// Frames are evenly spaced over one cycle; the pose between the two frames around the
        /// phase is interpolated, and the last frame runs on into the first.
        /// </summary>
        public void Sample(float phase, V3[] positions, V3[] rotations)
        {
            int bones = framePositions[0].Length, frames = framePositions.Length;
            // Callers supply the arrays, so one pair can be reused every frame without allocating.
            if (positions == null || rotations == null || positions.Length != bones || rotations.Length != bones) throw new ArgumentException("Pose arrays must hold one entry a bone");
            // Example: 4 frames at phase 1.3 give at 1.2, so frames 1 and 2 are blended with t
            // 0.2. Phase 0.9 gives at 3.6, which blends frame 3 into frame 0. Math.Min covers
            // rounding that makes at equal the frame count.
            float at = (phase - (float)Math.Floor(phase)) * frames;
            int first = Math.Min((int)at, frames - 1), second = (first + 1) % frames;
            float t = at - first;
            for (int i = 0; i < bones; ++i)
            {
                positions[i] = V3.Lerp(framePositions[first][i], framePositions[second][i], t);
                rotations[i] = V3.LerpAngles(frameRotations[first][i], frameRotations[second][i], t);
            }
        }
    }

    public sealed class MotionBank
    {
        /// <summary>
        /// Clip names are matched exactly and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, MotionClip> clips = new Dictionary<string, MotionClip>(StringComparer.Ordinal);
        private MotionBank() { }
        public string SkinId { get; private set; }
        public MotionBone[] Bones { get; private set; }
        public bool Contains(string name) { return name != null && clips.ContainsKey(name); }
        public MotionClip Find(string name)
        {
            MotionClip clip;
            if (name == null || !clips.TryGetValue(name, out clip)) throw new InvalidDataException("Motion clip missing: " + name);
            return clip;
        }

        public static MotionBank Read(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            // The reader is told to leave the stream open, so the caller still owns it.
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // A stream that ends early surfaces as InvalidDataException, the same type as
                // every other format error.
                try { return Read(reader); }
                catch (EndOfStreamException e) { throw new InvalidDataException("Motion bank truncated", e); }
            }
        }

        private static MotionBank Read(BinaryReader reader)
        {
            Header(reader, "EAMB");
            // Strings use BinaryReader's length-prefixed UTF-8 form.
            var bank = new MotionBank { SkinId = reader.ReadString() };
            int boneCount = reader.ReadInt32();
            if (boneCount < 1) throw new InvalidDataException("Motion bank has no bones");
            var bones = new List<MotionBone>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < boneCount; ++i)
            {
                string name = reader.ReadString(); int parent = reader.ReadInt32();
                // The first bone is the root; every other bone hangs from an earlier one.
                if (!names.Add(name) || (i == 0 ? parent != -1 : parent < 0 || parent >= i)) throw new InvalidDataException("Invalid motion bone " + i);
                // Arguments are evaluated left to right, so each bone's rest position is read
                // before its rotation.
                bones.Add(new MotionBone(name, parent, V3.Read(reader), V3.Read(reader)));
            }
            bank.Bones = bones.ToArray();
            int clipCount = reader.ReadInt32();
            if (clipCount < 1) throw new InvalidDataException("Motion bank has no clips");
            for (int c = 0; c < clipCount; ++c)
            {
                string name = reader.ReadString(); float seconds = reader.ReadSingle(); int frameCount = reader.ReadInt32();
                // Rejects a repeated name, a duration that is zero, negative, NaN or infinite, and
                // a clip with no frames.
                if (bank.clips.ContainsKey(name) || !(seconds > 0) || float.IsInfinity(seconds) || frameCount < 1) throw new InvalidDataException("Invalid motion clip " + name);
                var positions = new List<V3[]>(); var rotations = new List<V3[]>();
                for (int f = 0; f < frameCount; ++f)
                {
                    var p = new V3[boneCount]; var r = new V3[boneCount];
                    // Within a frame the data runs bone by bone, position then rotation.
                    for (int b = 0; b < boneCount; ++b) { p[b] = V3.Read(reader); r[b] = V3.Read(reader); }
                    positions.Add(p); rotations.Add(r);
                }
                int cueCount = reader.ReadInt32();
                if (cueCount < 0) throw new InvalidDataException("Invalid cue count in " + name);
                var cues = new List<MotionCue>();
                for (int i = 0; i < cueCount; ++i)
                {
                    var cue = new MotionCue(reader.ReadString(), reader.ReadSingle());
                    // Written this way so NaN times are rejected as well.
                    if (!(cue.Time >= 0 && cue.Time < 1)) throw new InvalidDataException("Cue outside the cycle in " + name);
                    cues.Add(cue);
                }
                bank.clips.Add(name, new MotionClip(name, seconds, positions.ToArray(), rotations.ToArray(), cues.ToArray()));
            }
            return bank;
        }

        internal static void Header(BinaryReader reader, string magic)
        {
            // ReadBytes returns fewer bytes at the end of the stream, and the shorter string then
            // fails the magic comparison.
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != magic || reader.ReadInt32() != 1) throw new InvalidDataException("Not a version 1 " + magic + " stream");
        }
    }

    public static class SkinMesh
    {
        public static Mesh Read(Stream stream, MotionBank bank)
        {
            // Names whichever argument is null, checking the stream first.
            if (stream == null || bank == null) throw new ArgumentNullException(stream == null ? "stream" : "bank");
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                try { return Read(reader, bank); }
                catch (EndOfStreamException e) { throw new InvalidDataException("Skin mesh truncated", e); }
            }
        }

        private static Mesh Read(BinaryReader reader, MotionBank bank)
        {
            MotionBank.Header(reader, "EASM");
            int boneCount = reader.ReadInt32(), vertexCount = reader.ReadInt32();
            // A matching count lets vertex weights index the skin bones that Wear builds from the
            // same bank.
            if (boneCount != bank.Bones.Length) throw new InvalidDataException("Skin mesh bone count differs from its motion bank");
            if (vertexCount < 1) throw new InvalidDataException("Skin mesh has no vertices");
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var weights = new List<BoneWeight>();
            for (int v = 0; v < vertexCount; ++v)
            {
                // Each vertex stores its position, normal and UV, followed by four bone index and
                // weight pairs.
                vertices.Add(V3.Read(reader).ToVector()); normals.Add(V3.Read(reader).ToVector()); uv.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
                var index = new int[4]; var weight = new float[4];
                for (int i = 0; i < 4; ++i)
                {
                    index[i] = reader.ReadInt32(); weight[i] = reader.ReadSingle();
                    if (index[i] < 0 || index[i] >= boneCount || !(weight[i] >= 0)) throw new InvalidDataException("Invalid bone weight at vertex " + v);
                }
                // Weights need not sum to 1, but a vertex must have some weight above zero.
                if (!(weight[0] + weight[1] + weight[2] + weight[3] > 0)) throw new InvalidDataException("Unweighted vertex " + v);
                weights.Add(new BoneWeight { boneIndex0 = index[0], boneIndex1 = index[1], boneIndex2 = index[2], boneIndex3 = index[3], weight0 = weight[0], weight1 = weight[1], weight2 = weight[2], weight3 = weight[3] });
            }
            int indexCount = reader.ReadInt32();
            // At least one triangle is required, and the index list must divide into whole
            // triangles.
            if (indexCount < 3 || indexCount % 3 != 0) throw new InvalidDataException("Skin mesh index count must be a positive multiple of 3");
            var triangles = new List<int>();
            for (int i = 0; i < indexCount; ++i)
            {
                int index = reader.ReadInt32();
                if (index < 0 || index >= vertexCount) throw new InvalidDataException("Skin mesh index out of range");
                triangles.Add(index);
            }
            var bindposes = new Matrix4x4[boneCount];
            // Each bind pose is read as four columns of four floats, which is the order of the
            // Matrix4x4 column constructor.
            Func<Vector4> column = () => new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            for (int b = 0; b < boneCount; ++b) bindposes[b] = new Matrix4x4(column(), column(), column(), column());
            return new Mesh { name = bank.SkinId + "Mesh", vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uv.ToArray(), boneWeights = weights.ToArray(), triangles = triangles.ToArray(), bindposes = bindposes };
        }
    }
}
