/*
 * Checks the glTF exporter and the JSON sidecar builder by reading their output back. Glb.Read
 * splits a GLB into its JSON document and optional binary chunk, and Glb.Floats pulls vertex data
 * out of that chunk, so the writer tests assert on what a viewer would load rather than on the
 * writer's internals. The sidecar tests check conversion from feet to inches, sorting, rounding,
 * attribute cleanup, culture-independent timestamps and the component cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Gltf;
using BRINOVIA.Revit.Core.Sidecar;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    /// <summary>Reads a GLB back the way a viewer does: header, chunks, accessors.</summary>
    public static class Glb
    {
        /// <summary>
        /// Asserts the 12-byte header (magic, version 2, total length equal to the array length)
        /// and the type of the first chunk, then parses that chunk as UTF-8 JSON; any failed check
        /// ends the test.
        /// </summary>
        public static (JsonObject Json, byte[] Bin) Read(byte[] glb)
        {
            var r = new BinaryReader(new MemoryStream(glb));
            Assert.Equal(0x46546C67u, r.ReadUInt32());
            Assert.Equal(2u, r.ReadUInt32());
            Assert.Equal((uint)glb.Length, r.ReadUInt32());
            var jsonLen = r.ReadUInt32();
            Assert.Equal(0x4E4F534Au, r.ReadUInt32());
            var json = (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(r.ReadBytes((int)jsonLen)));
            byte[] bin = null;
            // The binary chunk is optional: it is read only when bytes remain after the JSON
            // chunk, so a model with no geometry gives a null Bin.
            if (r.BaseStream.Position < glb.Length)
            {
                var binLen = r.ReadUInt32();
                Assert.Equal(0x004E4942u, r.ReadUInt32());
                bin = r.ReadBytes((int)binLen);
            }
            return (json, bin);
        }

        public static float[] Floats(JsonObject doc, byte[] bin, int accessor)
        {
            var a = doc["accessors"][accessor];
            var v = doc["bufferViews"][(int)a["bufferView"]];
            // Reads count × 3 floats with BitConverter from the buffer view's byteOffset, which
            // fits VEC3 float accessors such as positions and normals; an accessor with count 4 at
            // offset 0 yields 12 floats from bytes 0 to 47.
            int off = (int)v["byteOffset"], n = (int)a["count"] * 3;
            return Enumerable.Range(0, n).Select(i => BitConverter.ToSingle(bin, off + i * 4)).ToArray();
        }
    }

    public class GltfWriterTests
    {
        [Fact]
        public void GlbHasOnePrimitivePerMaterialWithSharedCornersAndTheAxisSwap()
        {
            var w = new GltfWriter();
            var red = new GltfMaterial { Key = "red", Name = "Red", R = 1, G = 0, B = 0, A = 0.5f };
            // A unit square in feet, two triangles sharing an edge, and one triangle of another material.
            w.AddTriangle(red, new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 });
            w.AddTriangle(red, new double[] { 0, 0, 0 }, new double[] { 1, 1, 0 }, new double[] { 0, 1, 0 });
            w.AddTriangle(null, new double[] { 0, 0, 1 }, new double[] { 1, 0, 1 }, new double[] { 0, 1, 1 });
            // Its three points lie on one line, so it has no area; the TriangleCount of 3 below
            // shows that the writer drops it.
            w.AddTriangle(red, new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 2, 0, 0 }); // sliver

            var (doc, bin) = Glb.Read(w.ToGlb());
            var prims = doc["meshes"][0]["primitives"].AsArray();
            // Red and the null (default) material give one primitive each.
            Assert.Equal(2, prims.Count);
            Assert.Equal(3, w.TriangleCount);
            // The two red triangles have six corners, two of them shared, so accessor 0, red's
            // positions here, holds 4 vertices.
            Assert.Equal(4, (int)doc["accessors"][0]["count"]);
            // Red's alpha of 0.5 must make the material blended.
            Assert.Equal("BLEND", (string)doc["materials"][0]["alphaMode"]);
            // (1, 1, 0) ft becomes (0.3048, 0, -0.3048) m; the up normal (0, 0, 1) becomes (0, 1, 0).
            var pos = Glb.Floats(doc, bin, 0);
            // Vertex order is not fixed, so the check looks for the moved corner among all four
            // vertices.
            Assert.Contains(Enumerable.Range(0, 4), i => Math.Abs(pos[i * 3] - 0.3048f) < 1e-6 && Math.Abs(pos[i * 3 + 2] + 0.3048f) < 1e-6);
            // Accessor 1 holds normals; the first normal of the z-up square comes out y-up.
            Assert.Equal(new[] { 0f, 1f, 0f }, Glb.Floats(doc, bin, 1).Take(3));
            // The z minimum is -0.3048 because the largest Revit y, 1 ft, maps to the most
            // negative glTF z.
            Assert.Equal(-0.3048, (double)doc["accessors"][0]["min"][2], 4);
        }

        [Fact]
        public void EmptyModelIsStillValidAndCapTruncates()
        {
            var (doc, bin) = Glb.Read(new GltfWriter().ToGlb());
            Assert.Null(bin);
            Assert.False(doc.ContainsKey("meshes"));
            var w = new GltfWriter { MaxTriangles = 1 };
            w.AddTriangle(null, new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 });
            w.AddTriangle(null, new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 });
            // With MaxTriangles at 1 the second triangle is refused and Truncated is set, while
            // TriangleCount stays at the cap.
            Assert.True(w.Truncated);
            Assert.Equal(1, w.TriangleCount);
        }
    }

    public class SidecarBuilderTests
    {
        [Fact]
        public void LevelsSortByElevationAndLengthsAreInches()
        {
            var input = new SidecarInput
            {
                ExportedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Levels = { new LevelDto { Name = "L2", ElevationFt = 10.5 }, new LevelDto { Name = "L1", ElevationFt = 0 } },
                Rooms = { new RoomDto { Name = "Office", AreaSqft = 100.004, PerimeterFt = 40 } },
                Components = { new ComponentDto { Name = "D1", LocationFt = new[] { 1.0, 2.0, 0.0 },
                    Attributes = { new KeyValuePair<string, string>("Zeta", "z"), new KeyValuePair<string, string>("Cost", "12"),
                                   new KeyValuePair<string, string>("Mark", " "), new KeyValuePair<string, string>("Cost", "99") } } },
            };
            var s = SidecarBuilder.Build(input);
            Assert.Equal("2026-01-02T03:04:05Z", (string)s["exported_at"]);
            var was = CultureInfo.CurrentCulture;
            // th-TH defaults to the Thai Buddhist calendar, so a timestamp formatted with the
            // current culture would show a different year; the second Build must still give the
            // same UTC text ending in Z, and finally restores the culture so later tests are
            // unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try { Assert.Equal("2026-01-02T03:04:05Z", (string)SidecarBuilder.Build(input)["exported_at"]); }
            finally { CultureInfo.CurrentCulture = was; }
            Assert.Equal("L1", (string)s["levels"][0]["name"]);
            Assert.Equal(126.0, (double)s["levels"][1]["elevation_in"]);
            Assert.Equal(480.0, (double)s["rooms"][0]["perimeter_in"]);
            Assert.Equal(100.0, (double)s["rooms"][0]["area_sqft"]);
            Assert.Equal(24.0, (double)s["components"][0]["location"]["y"]);
            var attrs = s["components"][0]["attributes"].AsObject();
            // Attributes come out sorted by key; Mark, whose value is only a space, is dropped,
            // and of the two Cost entries the first, 12, is kept.
            Assert.Equal(new[] { "Cost", "Zeta" }, attrs.Select(kv => kv.Key));
            Assert.Equal("12", (string)attrs["Cost"]);
        }

        [Fact]
        public void ComponentsAreCappedWithAWarningButCountedInFull()
        {
            var input = new SidecarInput();
            // Two components over the cap: the array is cut to MaxComponents, counts.components
            // still reports every input, and exactly one warning is added.
            for (int i = 0; i < SidecarBuilder.MaxComponents + 2; i++) input.Components.Add(new ComponentDto { Id = i.ToString() });
            var warnings = new List<string>();
            var s = SidecarBuilder.Build(input, warnings);
            Assert.Equal(SidecarBuilder.MaxComponents, s["components"].AsArray().Count);
            Assert.Equal(SidecarBuilder.MaxComponents + 2, (int)s["counts"]["components"]);
            Assert.Single(warnings);
        }
    }
}
