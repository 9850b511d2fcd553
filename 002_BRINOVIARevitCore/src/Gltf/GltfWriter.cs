using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BRINOVIA.Revit.Core.Util;
using JN = System.Text.Json.Nodes;
using JO = System.Text.Json.Nodes.JsonObject;
using JA = System.Text.Json.Nodes.JsonArray;

namespace BRINOVIA.Revit.Core.Gltf
{
    /// <summary>
    /// Streams a tessellated Revit model into a GLB 2.0 file, one glTF primitive (mesh) per material. Coordinates
    /// arrive in Revit feet, Z-up, right-handed; glTF wants meters, Y-up, right-handed, so each position becomes
    /// (x, z, -y) scaled by 0.3048 (a rotation, so triangle winding is preserved).
    ///
    /// Vertices are deduplicated per primitive (the same corner shared by up to a dozen triangles, as in a
    /// tessellated solid, is emitted once) using its position and normal rounded to a fixed precision.
    ///
    /// Geometry is kept in memory until ToGlb/Save. A model whose geometry would exceed the cap stops adding
    /// triangles and is flagged Truncated rather than failing.
    /// </summary>
    public class GltfWriter
    {
        public long MaxTriangles { get; set; } = 3_000_000;
        public int TriangleCount { get; private set; }
        public int VertexCount { get; private set; }
        public bool Truncated { get; private set; }
        public string SceneName { get; set; } = "Revit model";

        /// Feet, Z-up, right-handed -> meters, Y-up, right-handed.
        public static void ToGltf(double x, double y, double z, out float gx, out float gy, out float gz)
        {
            gx = (float)(x * 0.3048);
            gy = (float)(z * 0.3048);
            // Negating Revit Y keeps the frame right-handed: (x, y, z) feet becomes (x, z, -y)
            // meters, so (1, 2, 3) ft gives (0.3048, 0.9144, -0.6096) m.
            gz = (float)(-y * 0.3048);
        }

        /// A direction (a normal) transforms like a position minus the scale. A degenerate one falls back to up.
        public static void DirToGltf(double x, double y, double z, out float gx, out float gy, out float gz)
        {
            var len = Math.Sqrt(x * x + y * y + z * z);
            // A zero-length normal would divide by zero; it becomes +Y, which is glTF up.
            if (len < 1e-12) { gx = 0f; gy = 1f; gz = 0f; return; }
            gx = (float)(x / len);
            gy = (float)(z / len);
            gz = (float)(-y / len);
        }

        class Prim
        {
            public GltfMaterial Material;
            public List<float> Pos = new List<float>();
            public List<float> Nrm = new List<float>();
            public List<uint> Idx = new List<uint>();
            public Dictionary<(long x, long y, long z, int nx, int ny, int nz), uint> Dedup = new Dictionary<(long x, long y, long z, int nx, int ny, int nz), uint>();
        }

        /// Upper bound on the vertices of a single primitive; past it the writer stops adding triangles there.
        public const int MaxVerticesPerPrimitive = 4_000_000;

        readonly Dictionary<string, Prim> _prims = new Dictionary<string, Prim>();
        readonly List<string> _order = new List<string>();

        /// Adds one triangle in the order glTF expects (counterclockwise from outside), feet Z-up. With no normals
        /// given, uses the flat normal of that triangle (computed in Revit Z-up coordinates).
        public void AddTriangle(GltfMaterial material, double[] p1, double[] p2, double[] p3,
            double[] n1 = null, double[] n2 = null, double[] n3 = null)
        {
            // The triangle cap is checked before anything is added, so once it is reached every
            // later call only sets Truncated and returns.
            if (TriangleCount >= MaxTriangles) { Truncated = true; return; }

            material = material ?? new GltfMaterial();
            // Primitives are keyed by the material's Key, so two materials with equal keys share
            // one primitive and the first one's properties are the ones written out.
            var key = material.Key;
            // _order keeps first-seen order, which fixes the mesh primitive order and the material
            // indices in the output.
            if (!_prims.TryGetValue(key, out var prim)) { prim = new Prim { Material = material }; _prims[key] = prim; _order.Add(key); }
            // The cap is per primitive: a full primitive drops its new triangles while primitives
            // of other materials still accept theirs.
            if (prim.Pos.Count / 3 >= MaxVerticesPerPrimitive) { Truncated = true; return; }

            double[] flat = null;
            if (n1 == null || n2 == null || n3 == null)
            {
                var ux = p2[0] - p1[0]; var uy = p2[1] - p1[1]; var uz = p2[2] - p1[2];
                var vx = p3[0] - p1[0]; var vy = p3[1] - p1[1]; var vz = p3[2] - p1[2];
                // Cross product (p2-p1) x (p3-p1) in Revit coordinates; it points out of the
                // counterclockwise side, and DirToGltf later rotates and normalizes it.
                flat = new[] { uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx };
                var flen = Math.Sqrt(flat[0] * flat[0] + flat[1] * flat[1] + flat[2] * flat[2]);
                // Returning here adds no vertices, so a sliver leaves the counts unchanged.
                if (flen < 1e-14) return;  // degenerate sliver: drop it
            }

            // If any one normal is missing, the flat normal replaces only the missing ones; given
            // normals are still used as they are.
            var a = Vertex(prim, p1, n1 ?? flat);
            var b = Vertex(prim, p2, n2 ?? flat);
            var c = Vertex(prim, p3, n3 ?? flat);
            // Two corners that round to the same key make a zero-area triangle; it is skipped, but
            // any vertices it just created stay in the buffers.
            if (a == b || b == c || a == c) return;

            prim.Idx.Add(a); prim.Idx.Add(b); prim.Idx.Add(c);
            TriangleCount++;
        }

        uint Vertex(Prim prim, double[] p, double[] n)
        {
            ToGltf(p[0], p[1], p[2], out var px, out var py, out var pz);
            DirToGltf(n[0], n[1], n[2], out var nx, out var ny, out var nz);

            // Dedup on position and normal together, so a sphere's seam vertices (same position, different
            // normal) are not collapsed into one.
            var key = ((long)Math.Round(px * 1e5f), (long)Math.Round(py * 1e5f), (long)Math.Round(pz * 1e5f),
                       (int)Math.Round(nx * 1e3f), (int)Math.Round(ny * 1e3f), (int)Math.Round(nz * 1e3f));
            if (prim.Dedup.TryGetValue(key, out var existing)) return existing;

            // The new index equals the current vertex count, so indices stay dense and in range of
            // this primitive's buffers.
            var index = (uint)(prim.Pos.Count / 3);
            prim.Pos.Add(px); prim.Pos.Add(py); prim.Pos.Add(pz);
            prim.Nrm.Add(nx); prim.Nrm.Add(ny); prim.Nrm.Add(nz);
            prim.Dedup[key] = index;
            VertexCount++;
            return index;
        }

        public bool IsEmpty => TriangleCount == 0;

        /// Builds the GLB bytes in memory.
        public byte[] ToGlb()
        {
            var bin = new MemoryStream();

            var views = new JA();
            var accessors = new JA();
            var materials = new JA();
            var primitives = new JA();
            var matIndex = new Dictionary<string, int>();

            foreach (var key in _order)
            {
                var prim = _prims[key];
                // A primitive whose triangles were all rejected is skipped so no empty accessors
                // or unused materials are written.
                if (prim.Idx.Count == 0) continue;

                if (!matIndex.TryGetValue(key, out var materialIndex))
                {
                    materialIndex = materials.Count;
                    matIndex[key] = materialIndex;
                    var material = prim.Material;
                    var materialJson = new JO
                    {
                        ["name"] = material.Name,
                        ["pbrMetallicRoughness"] = new JO
                        {
                            ["baseColorFactor"] = new JA { R(material.R), R(material.G), R(material.B), R(material.A) },
                            ["metallicFactor"] = R(material.Metallic),
                            ["roughnessFactor"] = R(material.Roughness)
                        },
                        ["doubleSided"] = true
                    };
                    // Alpha below 0.999 switches to blending; otherwise glTF's default opaque mode
                    // ignores the alpha factor.
                    if (material.A < 0.999f) materialJson["alphaMode"] = "BLEND";
                    materials.Add(materialJson);
                }

                // POSITION carries the component type, count, min and max; NORMAL and the indices only the
                // first two. min/max are how a viewer fits the model to its view.
                var positionView = AddView(bin, views, FloatBytes(prim.Pos), 34962);
                MinMax(prim.Pos, out var min, out var max);
                accessors.Add(new JO
                {
                    ["bufferView"] = positionView, ["componentType"] = 5126, ["count"] = prim.Pos.Count / 3,
                    ["type"] = "VEC3",
                    ["min"] = new JA { min[0], min[1], min[2] },
                    ["max"] = new JA { max[0], max[1], max[2] }
                });
                // Accessor indices are the array positions just appended, so the three accessors
                // of a primitive must be added in this order.
                var positionAccessor = accessors.Count - 1;

                var normalView = AddView(bin, views, FloatBytes(prim.Nrm), 34962);
                accessors.Add(new JO { ["bufferView"] = normalView, ["componentType"] = 5126, ["count"] = prim.Nrm.Count / 3, ["type"] = "VEC3" });
                var normalAccessor = accessors.Count - 1;

                var indexView = AddView(bin, views, UIntBytes(prim.Idx), 34963);
                accessors.Add(new JO { ["bufferView"] = indexView, ["componentType"] = 5125, ["count"] = prim.Idx.Count, ["type"] = "SCALAR" });
                var indexAccessor = accessors.Count - 1;

                // Every primitive carries indexed TRIANGLES.
                primitives.Add(new JO
                {
                    ["attributes"] = new JO { ["POSITION"] = positionAccessor, ["NORMAL"] = normalAccessor },
                    ["indices"] = indexAccessor,
                    ["material"] = materialIndex,
                    ["mode"] = 4
                });
            }

            var doc = new JO
            {
                ["asset"] = new JO { ["version"] = "2.0", ["generator"] = "brinovia-revit 0.1.0" },
                ["scene"] = 0,
                ["scenes"] = new JA { new JO { ["name"] = SceneName, ["nodes"] = new JA { 0 } } },
                ["nodes"] = new JA { new JO { ["name"] = SceneName, ["mesh"] = 0 } },
                ["meshes"] = new JA { new JO { ["name"] = SceneName, ["primitives"] = primitives } },
                ["materials"] = materials,
                ["accessors"] = accessors,
                ["bufferViews"] = views,
                ["buffers"] = new JA { new JO { ["byteLength"] = bin.Length } }
            };

            // A model with no geometry must still be a valid glTF, so an empty result drops the mesh and buffer arrays.
            if (primitives.Count == 0)
            {
                doc.Remove("meshes");
                doc["nodes"] = new JA { new JO { ["name"] = SceneName } };
                doc.Remove("materials"); doc.Remove("accessors"); doc.Remove("bufferViews"); doc.Remove("buffers");
            }
            // The JSON chunk is padded with spaces and the binary chunk with zeros, as GLB
            // requires, so both chunk lengths are multiples of 4.
            var jsonChunk = Pad(Encoding.UTF8.GetBytes(Util.J.Serialize(doc, false)), 0x20);
            var binChunk = Pad(bin.ToArray(), 0x00);

            var hasBin = primitives.Count > 0;
            // 12 bytes of file header plus an 8-byte header per chunk; the BIN chunk and its
            // header are left out when there is no geometry.
            var length = 12 + 8 + jsonChunk.Length + (hasBin ? 8 + binChunk.Length : 0);

            var output = new MemoryStream(length);
            var writer = new BinaryWriter(output);
            writer.Write(0x46546C67); // "glTF"
            // Container version 2.
            writer.Write(2u);
            writer.Write((uint)length);
            writer.Write((uint)jsonChunk.Length);
            writer.Write(0x4E4F534A); // "JSON"
            writer.Write(jsonChunk);
            if (hasBin)
            {
                writer.Write((uint)binChunk.Length);
                writer.Write(0x004E4942); // "BIN\0"
                writer.Write(binChunk);
            }
            writer.Flush();
            return output.ToArray();
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, ToGlb());
        }

        /// <summary>
        /// Rounding to four decimals keeps the JSON short; the values are material factors, not
        /// geometry.
        /// </summary>
        static JN.JsonNode R(float v) { return JN.JsonValue.Create(Math.Round(v, 4)); }

        static int AddView(MemoryStream bin, JA views, byte[] data, int target)
        {
            // Buffer views must start on a 4-byte boundary.
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            var offset = bin.Length;
            bin.Write(data, 0, data.Length);
            views.Add(new JO { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = data.Length, ["target"] = target });
            return views.Count - 1;
        }

        static byte[] FloatBytes(List<float> v)
        {
            var bytes = new byte[v.Count * 4];
            for (var i = 0; i < v.Count; i++) Buffer.BlockCopy(BitConverter.GetBytes(v[i]), 0, bytes, i * 4, 4);
            return bytes;
        }

        static byte[] UIntBytes(List<uint> v)
        {
            var bytes = new byte[v.Count * 4];
            for (var i = 0; i < v.Count; i++) Buffer.BlockCopy(BitConverter.GetBytes(v[i]), 0, bytes, i * 4, 4);
            return bytes;
        }

        static void MinMax(List<float> v, out float[] min, out float[] max)
        {
            min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
            // With no vertices these sentinel values remain, but only non-empty primitives call
            // this.
            max = new[] { float.MinValue, float.MinValue, float.MinValue };
            for (var i = 0; i < v.Count; i += 3)
                for (var k = 0; k < 3; k++)
                {
                    if (v[i + k] < min[k]) min[k] = v[i + k];
                    if (v[i + k] > max[k]) max[k] = v[i + k];
                }
        }

        static byte[] Pad(byte[] data, byte pad)
        {
            // Rounds up to the next multiple of 4, for example 13 becomes 16 and 16 stays 16.
            var padded = (data.Length + 3) & ~3;
            if (padded == data.Length) return data;
            var output = new byte[padded];
            Buffer.BlockCopy(data, 0, output, 0, data.Length);
            for (var i = data.Length; i < padded; i++) output[i] = pad;
            return output;
        }
    }
}
