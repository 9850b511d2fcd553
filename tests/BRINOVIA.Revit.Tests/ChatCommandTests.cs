using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Infra;
using BRINOVIA.Revit.Remote;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    /// <summary>Each chat command through RevitControlHost, on the model open in the Revit stand-in.</summary>
    public class ChatCommandTests : IDisposable
    {
        readonly HostFixture _f = new HostFixture();

        CommandResult Run(string kind, string json = "{}", string project = "") => Exec(kind, json, project).Result;

        ExecutedCommand Exec(string kind, string json = "{}", string project = "")
        {
            var cmd = new ClaimedCommand { Uuid = Guid.NewGuid().ToString(), Kind = kind, Params = (JsonObject)JsonNode.Parse(json), ProjectUuid = project };
            var dir = Directory.CreateDirectory(Path.Combine(_f.Server.Dir, "work", cmd.Uuid)).FullName;
            try { return BrinoviaAddin.ControlHost.ExecuteAsync(cmd, dir, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (CommandFailure e) { return new ExecutedCommand { Result = CommandResult.From(e) }; }
        }

        T[] All<T>() where T : Element => _f.Ui(() => new FilteredElementCollector(_f.Host.Doc).OfClass(typeof(T)).Cast<T>().ToArray());
        View Active => _f.Ui(() => _f.Host.UIApp.ActiveUIDocument.ActiveView);

        /// <summary>Four walls around a 20 x 15 ft room (centrelines), and a desk in it.</summary>
        void Model()
        {
            foreach (var (a, b) in new[] { ("[0,0]", "[240,0]"), ("[240,0]", "[240,180]"), ("[240,180]", "[0,180]"), ("[0,180]", "[0,0]") })
                Assert.True(Run("create_wall", "{\"start\":" + a + ",\"end\":" + b + "}").Ok);
            Assert.True(Run("place_component", "{\"source\":\"Desk: 1200 x 600\",\"position\":{\"at\":[60,60,0]},\"name\":\"D1\"}").Ok);
        }

        [Fact]
        public void ScreenshotOfCurrentAndPresetLeavesTheViewAsItWas()
        {
            var shot = Exec("screenshot", "{\"width\":400}");
            Assert.Equal("Screenshot of the current view", shot.Result.Summary);
            using (var img = System.Drawing.Image.FromFile(shot.ScreenshotPath)) Assert.Equal(400, img.Width);
            var before = _f.Ui(() => ((View3D)Active).GetOrientation().ForwardDirection);
            Assert.Equal("Screenshot of the top view", Run("screenshot", "{\"view\":\"top\"}").Summary);
            Assert.Equal(before, _f.Ui(() => ((View3D)Active).GetOrientation().ForwardDirection));
            Assert.Contains("View \"Nope\" not found", Run("screenshot", "{\"scene\":\"Nope\"}").Error);
        }

        [Fact]
        public void SetCameraPresetEyeLookAtAndPerspective()
        {
            Model();
            Assert.Equal("Camera set to the top view", Run("set_camera", "{\"view\":\"top\"}").Summary);
            Assert.Equal(-1, _f.Ui(() => ((View3D)Active).GetOrientation().ForwardDirection.Z), 6);
            var eye = Run("set_camera", "{\"eye\":[0,0,120],\"target\":[120,0,120]}");
            Assert.Equal(new JsonArray(0.0, 0.0, 120.0).ToJsonString(), eye.Details["camera"]["eye"].ToJsonString());
            Assert.Equal("Zoomed to D1 (Desk: 1200 x 600)", Run("set_camera", "{\"look_at\":{\"name\":\"D1\"}}").Summary);
            var p = Run("set_camera", "{\"perspective\":true}");
            Assert.Equal("BRINOVIA Perspective", (string)p.Details["camera"]["view"]);
            Assert.True(_f.Ui(() => ((View3D)Active).IsPerspective));
            Assert.Contains(p.Warnings, w => w.Contains("created the view \"BRINOVIA Perspective\""));
        }

        [Fact]
        public void CreateSceneNewThenExistingWithAndWithoutReplace()
        {
            Assert.Equal("Created view \"Client view\" from \"{3D}\"", Run("create_scene", "{\"name\":\"Client view\"}").Summary);
            Assert.Contains("already exists", Run("create_scene", "{\"name\":\"client view\"}").Error);
            var r = Run("create_scene", "{\"name\":\"Client view\",\"replace\":true}");
            Assert.True((bool)r.Details["replaced"]);
            Assert.Single(All<View3D>(), v => v.Name == "Client view");
        }

        [Fact]
        public void SetTagsHidesAndShowsCategoriesInTheActiveView()
        {
            var hid = Run("set_tags", "{\"tags\":[\"furniture\",\"Wall\",\"Spaceships\"],\"visible\":false}");
            Assert.Equal("Hid 2 categories in \"{3D}\": Furniture, Walls", hid.Summary);
            Assert.Contains("Category \"Spaceships\" not found in this view", hid.Warnings);
            Assert.True(_f.Ui(() => Active.GetCategoryHidden(new ElementId((long)BuiltInCategory.OST_Walls))));
            Run("set_tags", "{\"tags\":\"Walls\"}");
            Assert.False(_f.Ui(() => Active.GetCategoryHidden(new ElementId((long)BuiltInCategory.OST_Walls))));
        }

        [Fact]
        public void ReplaceMaterialOnATypeByColourAndOnPaintedWallFaces()
        {
            Model();
            var byName = Run("replace_material", "{\"target\":\"D1\",\"material\":\"Glass\"}");
            Assert.Equal("Applied \"Glass\" to D1 (Desk: 1200 x 600)", byName.Summary);
            Assert.Contains(byName.Warnings, w => w.Contains("takes its material from its type"));
            var byColour = Run("replace_material", "{\"target\":{\"tag\":\"Walls\"},\"all\":true,\"material\":{\"color\":\"#aabbcc\"}}");
            Assert.True((bool)byColour.Details["created"]);
            Assert.Equal(24, (int)byColour.Details["faces"]);
            var mat = All<Material>().Single(m => m.Name == "BRINOVIA AABBCC");
            Assert.Equal(0xbb, mat.Color.Green);
            Assert.Contains("BRINOVIA AABBCC", _f.Ui(() => Export.RevitUtil.TargetRows(_f.Host.Doc)).First(r => r.Category == "Walls").Materials);
            Assert.Contains("not found in this model", Run("replace_material", "{\"target\":\"D1\",\"material\":\"Unobtainium\"}").Error);
        }

        [Fact]
        public void PlaceComponentAtOnTopOfNextToAndReplace()
        {
            Model();
            var on = Run("place_component", "{\"source\":\"1500 x 750\",\"position\":{\"on_top_of\":\"D1\"}}");
            Assert.Equal(30, (double)on.Details["bounds"]["min"][2], 3);
            var next = Run("place_component", "{\"source\":\"Desk: 1200 x 600\",\"position\":{\"next_to\":\"D1\",\"side\":\"right\",\"gap\":12},\"name\":\"D3\"}");
            var d1 = All<FamilyInstance>().First(i => i.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() == "D1");
            // D1 spans x 36.4..83.6 in; D3, as wide, starts a 12 in gap to its right.
            Assert.Equal(83.622 + 12, (double)next.Details["bounds"]["min"][0], 2);
            var rep = Run("place_component", "{\"source\":\"Desk: 1500 x 750\",\"position\":{\"replace\":\"D3\"}}");
            Assert.StartsWith("Replaced D3 (Desk: 1200 x 600) with Desk: 1500 x 750", rep.Summary);
            Assert.Equal("D3", (string)rep.Details["name"]);
            Assert.Equal(3, All<FamilyInstance>().Length);
            Assert.Contains("No loaded family type matches", Run("place_component", "{\"source\":\"Sofa\"}").Error);
        }

        [Fact]
        public void PlaceComponentFromAFamilyFile()
        {
            Assert.Contains("must be an https:// link", Run("place_component", "{\"source\":\"http://127.0.0.1/lamp.rfa\"}").Error);
            Assert.Contains("only place Revit families (.rfa)", Run("place_component", "{\"source\":\"https://assets.test/lamp.obj\"}").Error);
            Assert.Contains("\"Floor Lamp.obj\" is not one", Run("place_component", "{\"source\":\"https://assets.test/Floor%20Lamp.obj\"}").Error);
            // The stand-in server can't serve https: the executor takes over where the download leaves the file.
            var rfa = Path.Combine(_f.Server.Dir, "Lamp.rfa");
            File.WriteAllText(rfa, "{\"category\":\"Lighting Fixtures\",\"instance_material\":true,\"types\":[{\"name\":\"Small\",\"width\":1,\"depth\":1,\"height\":2},{\"name\":\"Tall\",\"height\":5}]}");
            var cmd = new ClaimedCommand { Kind = "place_component", Params = (JsonObject)JsonNode.Parse("{\"source\":{\"asset_url\":\"https://assets.test/Lamp.rfa\",\"definition\":\"Tall\"},\"position\":{\"at\":[12,12,0]}}") };
            var r = BrinoviaAddin.Revit.Run("test", app => new CommandExecutor(app, _f.Server.Dir, new CommandPrep { FamilyPath = rfa })
                .Run(cmd, CommandParams.Parse(cmd.Kind, cmd.Params))).Result.Result;
            Assert.Equal("Placed Lamp: Tall at [12, 12, 0]", r.Summary);
            Assert.Equal("Lighting Fixtures", (string)r.Details["tag"]);
            var inst = Run("replace_material", "{\"target\":{\"tag\":\"Lighting Fixtures\"},\"material\":\"Oak\"}");
            Assert.Empty(inst.Warnings);
            Assert.Equal("Applied \"Oak\" to Lamp: Tall", inst.Summary);
        }

        [Fact]
        public void MoveComponentToByRotateAndPinnedSkipped()
        {
            Model();
            Assert.Equal("Moved D1 (Desk: 1200 x 600) to [120, 90, 0], rotated 90°", Run("move_component", "{\"target\":\"D1\",\"to\":[120,90,0],\"rotate_deg\":90}").Summary);
            var d1 = All<FamilyInstance>().Single();
            Assert.Equal(10, ((LocationPoint)d1.Location).Point.X, 6);
            Assert.Equal(Math.PI / 2, ((LocationPoint)d1.Location).Rotation, 6);
            Run("move_component", "{\"target\":\"D1\",\"by\":[12,0,0]}");
            Assert.Equal(11, ((LocationPoint)d1.Location).Point.X, 6);
            _f.Ui(() => { using (var tx = new Transaction(_f.Host.Doc, "pin")) { tx.Start(); d1.Pinned = true; tx.Commit(); } });
            Assert.Equal("Nothing was moved (every target is pinned).", Run("move_component", "{\"target\":\"D1\",\"by\":[12,0,0]}").Error);
        }

        [Fact]
        public void DeleteComponentAndItsFailures()
        {
            Model();
            var none = Run("delete_component", "{\"target\":\"Dsek\"}");
            Assert.Equal("No element matched \"Dsek\"", none.Error);
            Assert.Equal("D1", (string)none.Candidates[0]["name"]);
            Assert.StartsWith("4 elements matched category \"Walls\"", Run("delete_component", "{\"target\":{\"tag\":\"Walls\"}}").Error);
            Assert.Equal("Nothing is selected in Revit", Run("delete_component", "{\"target\":{\"selection\":true}}").Error);
            _f.Ui(() => _f.Host.Select(All<FamilyInstance>()[0].Id));
            Assert.Equal("Deleted 1 element: D1 (Desk: 1200 x 600)", Run("delete_component", "{\"target\":{\"selection\":true}}").Summary);
            Assert.Empty(All<FamilyInstance>());
        }

        [Fact]
        public void SetAttributesOnInstanceTypeAndRoom()
        {
            Model();
            Run("create_room", "{\"point\":[120,90],\"name\":\"Office\"}");
            var r = Run("set_attributes", "{\"target\":\"D1\",\"attributes\":{\"Comments\":\"by window\",\"price\":\"450\"}}");
            Assert.Equal("Set Comments, Cost on D1 (Desk: 1200 x 600)", r.Summary);
            Assert.Contains("\"Cost\" is a type parameter: set on type \"1200 x 600\", so every instance of that type changed.", r.Warnings);
            Assert.Equal(450, _f.Ui(() => _f.Host.Doc.GetElement(All<FamilyInstance>()[0].GetTypeId()).get_Parameter(BuiltInParameter.ALL_MODEL_COST).AsDouble()));
            Assert.True(Run("set_attributes", "{\"target\":{\"tag\":\"Rooms\"},\"attributes\":{\"Name\":\"Studio\",\"Number\":\"7\"}}").Ok);
            Assert.Equal("7", All<Room>()[0].Number);
            Assert.True(Run("set_attributes", "{\"target\":\"D1\",\"attributes\":{\"Elevation from Level\":\"30\"}}").Ok);
            Assert.Equal(2.5, _f.Ui(() => All<FamilyInstance>()[0].get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble()));
            Assert.StartsWith("No parameter was set. \"D1 (Desk: 1200 x 600)\" has no parameter \"Colour\"", Run("set_attributes", "{\"target\":\"D1\",\"attributes\":{\"Colour\":\"red\"}}").Error);
        }

        [Fact]
        public void ListComponentsWithQueryAndLimit()
        {
            Model();
            var all = Run("list_components", "{\"limit\":2}");
            Assert.Equal("5 elements in the model (showing 2)", all.Summary);
            var desks = Run("list_components", "{\"query\":\"desk\"}");
            Assert.Equal("1 element matching \"desk\"", desks.Summary);
            Assert.Equal(new JsonArray(36.378, 48.186, 0.0).ToJsonString(), desks.Details["components"][0]["bounds"]["min"].ToJsonString());
        }

        [Fact]
        public void NewModelIsSavedLinkedAndActive()
        {
            _f.SignIn();
            _f.Server.Server.Command("project Villa");
            var uuid = BrinoviaApi.ProjectsAsync(BrinoviaAddin.Session).Result.Single().Uuid;
            var name = "Test " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var r = Run("new_model", "{\"name\":\"" + name + ".rvt\"}", uuid);
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BRINOVIA", name + ".rvt");
            try
            {
                Assert.Equal("Created the Revit model \"" + name + "\" (" + path + ") and linked it to the BRINOVIA project", r.Summary);
                Assert.Equal(path, _f.Ui(() => _f.Host.Doc.PathName));
                Assert.Equal("Villa", _f.Ui(() => ProjectLink.Read(_f.Host.Doc).ProjectTitle));
                Assert.Equal(uuid, BrinoviaAddin.Snapshot().ProjectUuid);
                Assert.Contains("already exists", Run("new_model", "{\"name\":\"" + name + "\"}").Error);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void WallsFloorAndRoomsEnclosedOrNot()
        {
            Model();
            Assert.Equal("Created a Generic - 8\" wall from (0, 0) to (240, 0) on Level 1 (240\" long, 120\" high)", Run("create_wall", "{\"start\":{\"x\":0,\"y\":0},\"end\":[240,0]}").Summary);
            Assert.Contains("Level \"Roof\" not found", Run("create_wall", "{\"start\":[0,0],\"end\":[10,0],\"level\":\"Roof\"}").Error);
            var floor = Run("create_floor", "{\"points\":[[0,0],[240,0],[240,180],[0,180]],\"level\":\"Level 2\"}");
            Assert.Equal("Created a Generic 12\" floor on Level 2 (4 corners, 300 sq ft)", floor.Summary);
            var room = Run("create_room", "{\"point\":[120,90],\"name\":\"Office\",\"number\":\"101\"}");
            // Inside the 8" walls: 19' 4" x 14' 4".
            Assert.Equal(277.11, (double)room.Details["area_sqft"], 2);
            Assert.Empty(room.Warnings);
            var outside = Run("create_room", "{\"point\":[600,600]}");
            Assert.True(outside.Ok);
            Assert.Contains(outside.Warnings, w => w.StartsWith("The room is not inside an enclosed area yet"));
            Assert.Contains("Revit: Room is not in a properly enclosed region", outside.Warnings);
        }

        [Fact]
        public void NoModelOpenFails()
        {
            _f.Ui(() => _f.Host.Doc.Close(false));
            Assert.Equal("No model is open in Revit.", Run("list_components").Error);
        }

        public void Dispose() => _f.Dispose();
    }
}
