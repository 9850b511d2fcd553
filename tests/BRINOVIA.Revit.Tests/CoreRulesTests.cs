using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Auth;
using BRINOVIA.Revit.Core.Control;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    public class CommandParsingTests
    {
        static JsonObject P(string json) => (JsonObject)JsonNode.Parse(json);

        [Fact]
        public void CodeKeysAreRefusedAtAnyDepth()
        {
            var f = Assert.Throws<CommandFailure>(() => CommandParams.Parse("screenshot", P("{\"a\":[{\" Script\":1}]}")));
            Assert.Contains("code is never accepted", f.Message);
        }

        [Fact]
        public void UnknownKindFailsListingTheKnownOnes()
        {
            var f = Assert.Throws<CommandFailure>(() => CommandParams.Parse("explode", new JsonObject()));
            Assert.Contains("create_room", f.Message);
        }

        [Fact]
        public void PlaceComponentReadsSourceAndOneMode()
        {
            var c = (PlaceComponentParams)CommandParams.Parse("place_component",
                P("{\"source\":\"https://x/a.rfa\",\"position\":{\"next_to\":\"Desk\",\"side\":\"LEFT\",\"gap\":6}}"));
            Assert.Equal("https://x/a.rfa", c.AssetUrl);
            Assert.Equal("next_to", c.Mode);
            Assert.Equal("left", c.Side);
            Assert.Equal(6, c.Gap);
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("place_component", P("{\"source\":\"Desk\",\"at\":[0,0,0],\"on_top_of\":\"Table\"}")));
        }

        [Fact]
        public void FloorOutlineDropsRepeatedCornersAndRefusesALine()
        {
            var c = (CreateFloorParams)CommandParams.Parse("create_floor",
                P("{\"points\":[[0,0],[0,0],[120,0],[120,120],[0,120],[0,0]]}"));
            Assert.Equal(4, c.Points.Count);
            Assert.Equal(14400, Math.Abs(CommandParams.SignedArea(c.Points)));
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("create_floor", P("{\"points\":[[0,0],[10,0],[20,0]]}")));
        }

        [Fact]
        public void ScreenshotAndListLimitsAreChecked()
        {
            Assert.Equal(800, ((ScreenshotParams)CommandParams.Parse("screenshot", P("{\"width\":800}"))).Width);
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("screenshot", P("{\"width\":100.5}")));
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("list_components", P("{\"limit\":0}")));
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("set_camera", P("{}")));
        }

        [Fact]
        public void SetAttributesAndNewModelValidate()
        {
            var s = (SetAttributesParams)CommandParams.Parse("set_attributes", P("{\"target\":\"Desk\",\"attributes\":{\"price\":12,\"Mark\":null}}"));
            Assert.Equal(new[] { "price=12", "Mark=" }, s.Attributes.Select(kv => kv.Key + "=" + kv.Value));
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("set_attributes", P("{\"target\":\"Desk\",\"attributes\":{\"a\":{}}}")));
            Assert.Equal("House", ((NewModelParams)CommandParams.Parse("new_model", P("{\"name\":\"House.rvt\"}"))).Name);
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("new_model", P("{\"name\":\"a/b\"}")));
            Assert.Throws<CommandFailure>(() => CommandParams.Parse("replace_material", P("{\"target\":\"Desk\",\"material\":{\"color\":\"red\"}}")));
        }
    }

    public class TargetResolverTests
    {
        static readonly ElementDescriptor[] Rows =
        {
            new ElementDescriptor { Id = "1", Category = "Furniture", Family = "Desk", Type = "1200", Name = "" },
            new ElementDescriptor { Id = "2", Category = "Furniture", Family = "Desk", Type = "1500", Name = "Boss desk" },
            new ElementDescriptor { Id = "3", Category = "Walls", Family = "Basic Wall", Type = "Generic", Materials = { "Brick" } },
        };

        [Fact]
        public void NameBeatsFamilyAndSeveralMatchesNeedAll()
        {
            Assert.Equal("2", TargetResolver.Resolve(Rows, JsonValue.Create("boss desk")).Single().Id);
            var f = Assert.Throws<CommandFailure>(() => TargetResolver.Resolve(Rows, JsonValue.Create("Desk")));
            Assert.Equal(2, f.Candidates.Count);
            Assert.Equal(2, TargetResolver.Resolve(Rows, JsonValue.Create("Desk"), all: true).Count);
            Assert.Equal("1", TargetResolver.Resolve(Rows, JsonValue.Create("Desk : 1200")).Single().Id);
        }

        [Fact]
        public void NoMatchCarriesRankedCandidates()
        {
            var f = Assert.Throws<CommandFailure>(() => TargetResolver.Resolve(Rows, JsonValue.Create("Dsk")));
            Assert.Equal("Desk", J(f.Candidates[0]["definition"]));
            var c = Assert.Throws<CommandFailure>(() => TargetResolver.Resolve(Rows, new JsonObject { ["tag"] = "Wal" }));
            Assert.Equal("Walls", J(c.Candidates[0]["tag"]));
        }

        [Fact]
        public void CategoryMaterialAndSelectionTargets()
        {
            Assert.Equal("3", TargetResolver.Resolve(Rows, new JsonObject { ["tag"] = "wall" }).Single().Id);
            Assert.Equal("3", TargetResolver.Resolve(Rows, new JsonObject { ["material"] = "brick" }).Single().Id);
            Assert.Equal(2, TargetResolver.Resolve(Rows, new JsonObject { ["selection"] = true }, selectedIds: new[] { "1", "2" }).Count);
            Assert.Throws<CommandFailure>(() => TargetResolver.Resolve(Rows, new JsonObject { ["selection"] = true }, selectedIds: new string[0]));
            Assert.False(TargetResolver.CategoryMatches("Walls Basic", "Wall"));
        }

        [Fact]
        public void FuzzyRanksEqualThenSubstringThenWordsThenEdits()
        {
            Assert.Equal(new[] { "wall", "wall panel", "panel wall oak", "big wall", "mall" },
                Fuzzy.Rank(new[] { "mall", "panel wall oak", "wall panel", "big wall", "wall" }, "wall panel x"));
            Assert.Equal(1.25, Fuzzy.Score("mall", "wall"), 6);
        }

        static string J(JsonNode n) => BRINOVIA.Revit.Core.Util.J.Str(n);
    }

    public class SettingsTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "brinovia-settings-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void TokensPersistAndRefreshKeepsEmail()
        {
            var s = new BrinoviaSettings(Path.Combine(_dir, "revit.json"));
            Assert.False(s.SignedIn);
            Assert.True(s.AutoSync);
            Assert.Equal("standard", s.RenderTier);
            s.SetTokens("a1", "r1", "me@x.test", "x_refresh_token");
            s.SetTokens("a2", "", null);
            var again = new BrinoviaSettings(s.Path);
            Assert.Equal(("a2", "r1", "me@x.test", "x_refresh_token"), (again.Access, again.Refresh, again.Email, again.RefreshCookie));
            again.ClearTokens();
            Assert.False(new BrinoviaSettings(s.Path).SignedIn);
        }

        [Fact]
        public void EnvironmentOverridesStoredBase()
        {
            var s = new BrinoviaSettings(Path.Combine(_dir, "revit.json"));
            s.Set("api_base", "http://stored.test/");
            var old = Environment.GetEnvironmentVariable("BRINOVIA_API_BASE");
            try
            {
                Environment.SetEnvironmentVariable("BRINOVIA_API_BASE", " ");
                Assert.Equal("http://stored.test", s.ApiBase);
                Environment.SetEnvironmentVariable("BRINOVIA_API_BASE", "http://127.0.0.1:9/");
                Assert.Equal("http://127.0.0.1:9", s.ApiBase);
            }
            finally { Environment.SetEnvironmentVariable("BRINOVIA_API_BASE", old); }
        }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }
    }
}
