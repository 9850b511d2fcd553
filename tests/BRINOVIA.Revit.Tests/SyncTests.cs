/*
 * UI-level sync tests that run the add-in inside HostFixture, press its buttons, and answer its
 * forms and message boxes. Setup signs in and creates a project on the server. It then builds a
 * model through the same ControlHost.ExecuteAsync path that queued commands use, optionally links
 * it, and saves it in the server's directory. Results are checked in the files the server stores
 * under projects/<uuid>/syncs and in its printed log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Infra;
using BRINOVIA.Revit.UI;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    /// <summary>Choose project, Sync now, auto-sync and sync_now against the server stand-in.</summary>
    public class SyncTests : IDisposable
    {
        readonly HostFixture _f = new HostFixture();
        string _project;

        string ModelPath => Path.Combine(_f.Server.Dir, "House.rvt");

        /// <summary>Signed in, a project on the server, and a saved model with walls, a room and a desk.</summary>
        void Setup(bool link, bool autoSync = false)
        {
            // AutoSync is set before anything is saved, because Setup's own save below happens
            // with this setting in force.
            BrinoviaAddin.Settings.AutoSync = autoSync;
            _f.SignIn();
            _f.Server.Server.Command("project Villa");
            // Result blocks on the async call. Single fails the test unless the server lists
            // exactly one project.
            _project = BrinoviaApi.ProjectsAsync(BrinoviaAddin.Session).Result.Single().Uuid;
            // Four walls close a 240 by 180 rectangle and the room point sits at its centre. The
            // desk D1 is placed inside, so the sidecar can later put D1 in the room Office.
            foreach (var (kind, json) in new[]
            {
                ("create_wall", "{\"start\":[0,0],\"end\":[240,0]}"), ("create_wall", "{\"start\":[240,0],\"end\":[240,180]}"),
                ("create_wall", "{\"start\":[240,180],\"end\":[0,180]}"), ("create_wall", "{\"start\":[0,180],\"end\":[0,0]}"),
                ("create_room", "{\"point\":[120,90],\"name\":\"Office\"}"),
                ("place_component", "{\"source\":\"Desk: 1200 x 600\",\"position\":{\"at\":[60,60,0]},\"name\":\"D1\"}"),
            })
            {
                var cmd = new ClaimedCommand { Kind = kind, Params = (JsonObject)JsonNode.Parse(json) };
                // Every command must report Ok, or Setup fails before the test body runs.
                Assert.True(BrinoviaAddin.ControlHost.ExecuteAsync(cmd, _f.Server.Dir, CancellationToken.None).Result.Result.Ok);
            }
            // Only linked setups write the project link into the document. Unlinked ones test the
            // picker and the choose-project prompt.
            if (link) _f.Ui(() => ProjectLink.Write(_f.Host.Doc, _project, "Villa"));
            _f.Ui(() => _f.Host.Save(ModelPath));
        }

        /// <summary>
        /// Lists the files in every sync folder of the project, sorted by name so the comparison
        /// does not depend on disk order.
        /// </summary>
        string[] SyncedFiles() => Directory.GetDirectories(Path.Combine(_f.Server.Server.Dir, "projects", _project, "syncs"))
            .SelectMany(Directory.GetFiles).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void ChooseProjectLinksTheModelAndTheLinkSurvivesSaveAndReopen()
        {
            Setup(link: false);
            _f.PressLater("brinovia_project");
            var picker = _f.WaitForForm<ProjectPickerForm>();
            Assert.True(HostFixture.Until(() => _f.Ui(() => picker.Loaded)));
            _f.Ui(() =>
            {
                var list = picker.Controls.OfType<ListBox>().Single();
                Assert.Equal("Villa  (Stand-in team)", list.Items[0].ToString());
                list.SelectedIndex = 0;
                picker.Controls.OfType<Button>().First(b => b.Text == "Link").PerformClick();
            });
            // The No answer dismisses the follow-up box. The link must then show in the snapshot
            // and still be readable from the document after a save and reopen.
            Assert.Contains("Linked to \"Villa\"", _f.AnswerMessageBox("No"));
            Assert.True(HostFixture.Until(() => BrinoviaAddin.Snapshot().ProjectUuid == _project));
            _f.Ui(() => _f.Host.Save(null));
            _f.Ui(() => _f.Host.Reopen(ModelPath));
            Assert.Equal("Villa", _f.Ui(() => ProjectLink.Read(_f.Host.Doc).ProjectTitle));
        }

        [Fact]
        public void SyncNowSendsTheModelFilesWithASidecarThatMatchesIt()
        {
            Setup(link: true);
            _f.PressLater("brinovia_sync");
            var form = _f.WaitForForm<ProgressForm>();
            Assert.True(HostFixture.Until(() => _f.Ui(() => form.Finished), 30000));
            Assert.Contains("Done. 8 file(s) are on your BRINOVIA project.", _f.Ui(() => form.LogText));
            // Eight files: the GLB model, a DWG and a PNG for each of the two levels, the 3D view
            // PNG, the sheets PDF and the sidecar.
            Assert.Equal(new[] { "model.glb", "plan_level-1.dwg", "plan_level-2.dwg", "sheets.pdf", "sidecar.json", "view_3d.png", "view_level-1.png", "view_level-2.png" }, SyncedFiles());
            var dir = Directory.GetDirectories(Path.Combine(_f.Server.Server.Dir, "projects", _project, "syncs")).Single();
            var sidecar = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "sidecar.json")));
            Assert.Equal("Office", (string)sidecar["rooms"][0]["name"]);
            Assert.Equal(277.11, (double)sidecar["rooms"][0]["area_sqft"], 2);
            Assert.Equal(120.0, (double)sidecar["levels"][1]["elevation_in"]);
            Assert.Equal("D1", (string)sidecar["components"][0]["name"]);
            Assert.Equal("Office", (string)sidecar["components"][0]["room"]);
            Assert.Equal(60.0, (double)sidecar["components"][0]["location"]["x"]);
            var (glb, _) = Glb.Read(File.ReadAllBytes(Path.Combine(dir, "model.glb")));
            Assert.Equal("House", (string)glb["scenes"][0]["name"]);
            Assert.Contains(glb["materials"].AsArray(), m => (string)m["name"] == "Oak");
            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(dir, "sheets.pdf")));
            Assert.Contains("scenes: {3D}, Level 1, Level 2; documents: Sheets", _f.Server.Printed);
            // Next to the sync folder the server keeps a JSON file that maps each file name to its
            // scene name.
            var names = JsonNode.Parse(File.ReadAllText(dir + ".json"));
            Assert.Equal("Level 1", (string)names["view_level-1.png"]["scene_name"]);
            Assert.Equal("Level 2", (string)names["plan_level-2.dwg"]["scene_name"]);
        }

        [Fact]
        public void SyncOfAnUnlinkedModelSaysToChooseAProject()
        {
            Setup(link: false);
            _f.PressLater("brinovia_sync");
            Assert.Contains("Choose the BRINOVIA project for this model first", _f.AnswerMessageBox());
        }

        [Fact]
        public void SaveSyncsAgainAfterFiveSecondsOnlyWithAutoSyncOn()
        {
            Setup(link: true);
            _f.Ui(() => _f.Host.Save(null));
            // With AutoSync off, no automatic sync may appear six seconds after a save. With it
            // on, none may appear within three seconds, yet one must appear by the end of the
            // 20-second wait, which shows the sync is delayed rather than immediate.
            Thread.Sleep(6000);
            Assert.DoesNotContain("auto (save)", _f.Server.Printed);
            BrinoviaAddin.Settings.AutoSync = true;
            _f.Ui(() => _f.Host.Save(null));
            Thread.Sleep(3000);
            Assert.DoesNotContain("auto (save)", _f.Server.Printed);
            Assert.True(_f.Server.WaitFor("of House.rvt (auto (save)): 8 file(s)", 20000));
        }

        [Fact]
        public void SyncNowFromChatReturnsTheSyncWithAScreenshot()
        {
            Setup(link: true);
            // sync_now arrives through the server queue like any claimed command. Its result
            // details hold a 36-character sync UUID, the file count and the byte total.
            _f.Server.Server.Command("sync_now {}");
            Assert.True(_f.Server.WaitFor("summary: Synced House.rvt to BRINOVIA", 30000));
            Assert.Matches("details: \\{\"sync_uuid\":\"[0-9a-f-]{36}\",\"files\":8,\"bytes\":\\d+\\}", _f.Server.Printed);
            Assert.Contains("screenshot: ", _f.Server.Printed);
        }

        public void Dispose() => _f.Dispose();
    }
}
