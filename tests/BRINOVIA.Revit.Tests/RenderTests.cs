/*
 * Runs the render command end to end. Each test signs in, has the test server create project
 * Villa, links the open model to project p-1, presses the render button, chooses a view in the
 * form's combo box and clicks Render. All form and document access goes through the fixture's Ui
 * calls on the host's UI thread, while the waits poll from the test thread. The tests check the
 * status text, the server's printed log, and the drafting view and image that a render leaves in
 * the model.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using BRINOVIA.Revit.Core.Render;
using BRINOVIA.Revit.Infra;
using BRINOVIA.Revit.UI;
using Xunit;

namespace BRINOVIA.Revit.Tests
{
    /// <summary>Render view from the ribbon against the server stand-in.</summary>
    public class RenderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh server, host window
        /// and model, all closed in Dispose.
        /// </summary>
        readonly HostFixture _f = new HostFixture();

        RenderForm Open(string view)
        {
            _f.SignIn();
            _f.Server.Server.Command("project Villa");
            _f.Ui(() => ProjectLink.Write(_f.Host.Doc, "p-1", "Villa"));
            _f.Ui(() => _f.Host.Press("brinovia_render"));
            var form = _f.WaitForForm<RenderForm>();
            _f.Ui(() =>
            {
                var views = form.Controls.OfType<ComboBox>().Single();
                // Single throws when the named view is not offered, which fails the test.
                views.SelectedItem = views.Items.OfType<ViewChoice>().Single(v => v.Name == view);
            });
            return form;
        }

        void Render(RenderForm form) => _f.Ui(() => form.Controls.OfType<Button>().First(b => b.Text == "Render").PerformClick());
        /// <summary>
        /// Polls the form's Busy flag for up to 60 s; false means the job never settled.
        /// </summary>
        bool Idle(RenderForm form) => HostFixture.Until(() => _f.Ui(() => !form.Busy), 60000);

        [Fact]
        public void RenderLandsOnTheProjectAndOnANewDraftingView()
        {
            var form = Open("Level 1");
            // The 3D view is listed first, ahead of the plan that was chosen.
            Assert.Equal("{3D}", _f.Ui(() => form.Controls.OfType<ComboBox>().Single().Items.OfType<ViewChoice>().First().Name));
            Render(form);
            Assert.True(Idle(form));
            Assert.Equal("Render ready: see \"BRINOVIA Render - Level 1\".", _f.Ui(() => form.Status));
            Assert.Contains("(standard, project p-1): queued", _f.Server.Printed);
            var view = _f.Ui(() => new FilteredElementCollector(_f.Host.Doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Single());
            Assert.Equal("BRINOVIA Render - Level 1", view.Name);
            var image = _f.Ui(() => new FilteredElementCollector(_f.Host.Doc).OfClass(typeof(ImageType)).Cast<ImageType>().Single());
            // The imported image keeps the default render width.
            Assert.Equal(RenderJob.DefaultRenderWidth, image.WidthInPixels);
            Render(form);
            Assert.True(Idle(form));
            // A second render of the same view takes the next free name, with 2 appended.
            Assert.Equal("Render ready: see \"BRINOVIA Render - Level 1 2\".", _f.Ui(() => form.Status));
            _f.Ui(() => form.Close());
            // The render views are not offered for rendering again.
            var again = Open("{3D}");
            Assert.DoesNotContain(_f.Ui(() => again.Controls.OfType<ComboBox>().Single().Items.OfType<ViewChoice>().Select(v => v.Name).ToList()), n => n.StartsWith("BRINOVIA Render"));
        }

        [Fact]
        public void CancelDuringTheWaitAndAFailedRenderShowItsError()
        {
            // The job needs 1000 polls to finish, so it is still rendering when Cancel is clicked.
            _f.Server.Server.PollsToComplete = 1000;
            var form = Open("{3D}");
            Render(form);
            // Cancel is clicked only once the job reports Rendering, so it lands during the wait
            // and not before the job starts.
            Assert.True(HostFixture.Until(() => _f.Ui(() => form.Job?.State == RenderState.Rendering), 30000));
            _f.Ui(() => form.Controls.OfType<Button>().First(b => b.Text == "Cancel").PerformClick());
            Assert.True(Idle(form));
            Assert.Equal("Render cancelled.", _f.Ui(() => form.Status));
            Assert.True(_f.Server.WaitFor(" cancelled"));

            _f.Server.Server.Command("fail renders");
            Render(form);
            Assert.True(Idle(form));
            Assert.Equal("The render failed on the server (stand-in told to fail renders).", _f.Ui(() => form.Status));
            // Neither the cancelled nor the failed render left a drafting view in the model.
            Assert.Empty(_f.Ui(() => new FilteredElementCollector(_f.Host.Doc).OfClass(typeof(ViewDrafting)).ToElements()));
        }

        public void Dispose() => _f.Dispose();
    }
}
