/*
 * Executes one remote command against the Revit session and packages its result, warnings and a
 * screenshot path. Run picks the active document and sends `new_model` down its own path, since it
 * needs no open model. Every other kind is checked against a family document, then dispatched
 * either directly for read-only kinds or inside InTransaction, whose failure preprocessor decides
 * between commit and rollback. Command methods share per-run state: the cached target rows, the
 * view and preset to capture, the warning list, and actions queued for after the commit. Run
 * consumes that state once dispatch ends: it runs the queued actions only on success, merges
 * warnings, and then exports the screenshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BRINOVIA.Revit.Core.Api;
using BRINOVIA.Revit.Core.Control;
using BRINOVIA.Revit.Core.Util;
using BRINOVIA.Revit.Export;

using DB = Autodesk.Revit.DB;
using Units = BRINOVIA.Revit.Core.Util.Units;

namespace BRINOVIA.Revit.Remote
{
    /// <summary>
    /// Runs one claimed command against the active Revit document and builds its
    /// receipt: a message, structured data naming the real elements affected, and
    /// a fresh screenshot of the active view.
    ///
    /// Edits run in a Revit transaction, failures collected and either deleted
    /// (warnings) or left to roll the change back (errors). After a successful
    /// commit, View ▸ Show and zoom-to-fit requests run; Revit refuses to change
    /// the active view from inside a transaction.
    /// </summary>
    public class CommandExecutor
    {
        /// <summary>
        /// The Revit session; Run reads the active UI document from it at the start, and the
        /// screenshot export reads it again because `new_model` may have switched to another
        /// document.
        /// </summary>
        readonly UIApplication _app;
        /// <summary>
        /// Folder for the exported image; every export writes the same file name, so each command
        /// overwrites the previous screenshot.
        /// </summary>
        readonly string _workDir;
        /// <summary>
        /// Outputs of earlier preparation, such as a downloaded family file path and a project
        /// title; a null argument becomes an empty instance so later reads find null members rather
        /// than a null object.
        /// </summary>
        readonly CommandPrep _prep;

        /// <summary>
        /// Set at the start of Run and replaced by NewModel after the new model opens; both are
        /// null when Revit has no open document.
        /// </summary>
        UIDocument _uidoc;
        DB.Document _doc;
        /// <summary>
        /// Lazily built list of targetable elements, reused by every Resolve in this run; it is
        /// built on first use, so elements created later in the same command are not in it.
        /// </summary>
        List<ElementDescriptor> _rows;
        /// <summary>
        /// View to export after the command; set by the screenshot, camera, scene, tag and
        /// new-model commands, and null means whatever view is active at export time.
        /// </summary>
        DB.View _screenshotView;
        /// <summary>
        /// Named direction applied to a 3D view only for the duration of the export, then rolled
        /// back.
        /// </summary>
        string _screenshotPreset;
        /// <summary>
        /// Export width in pixels; starts at the shared default and only the screenshot command
        /// changes it.
        /// </summary>
        int _screenshotWidth = CommandParams.ScreenshotWidth;
        /// <summary>
        /// Messages gathered while the command runs; Run copies them into the result at the end,
        /// skipping empty strings and ones already present.
        /// </summary>
        readonly List<string> _warnings = new List<string>();
        /// <summary>
        /// Work that must wait until the transaction has closed, such as switching or zooming
        /// views; Run executes it only when the result is a success.
        /// </summary>
        readonly List<Action> _afterCommit = new List<Action>();

        public CommandExecutor(UIApplication app, string workDir, CommandPrep prep)
        {
            _app = app;
            _workDir = workDir;
            _prep = prep ?? new CommandPrep();
        }

        /// <summary>
        /// Any exception becomes a failed result: a CommandFailure keeps its own message and
        /// candidates, a Revit API refusal is prefixed "Revit refused:", and anything else is
        /// logged and reported with its exception type name. A screenshot is attempted whether the
        /// command succeeded or not.
        /// </summary>
        public ExecutedCommand Run(ClaimedCommand cmd, object parsed)
        {
            var kind = cmd.Kind;
            CommandResult result;
            try
            {
                // With no document open, ActiveUIDocument is null, so both fields stay null and
                // the checks below report it.
                _uidoc = _app.ActiveUIDocument;
                _doc = _uidoc?.Document;

                // `new_model` is handled before the open-document check because it creates its own
                // document and opens no transaction on the current one.
                if (kind == "new_model")
                {
                    result = NewModel((NewModelParams)parsed, cmd);
                }
                else
                {
                    if (_doc == null)
                        throw new CommandFailure("No model is open in Revit.");
                    if (_doc.IsFamilyDocument)
                        throw new CommandFailure("The active Revit document is a family, not a project. Switch to the project window.");
                    // Read-only kinds run without a transaction; all others run inside one, so a
                    // failure anywhere leaves the model as it was.
                    result = CommandKinds.IsReadOnly(kind) ? Dispatch(kind, parsed) : InTransaction(kind, parsed);
                }
            }
            catch (CommandFailure f) { result = CommandResult.From(f); }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { result = CommandResult.Failure("Revit refused: " + ex.Message); }
            catch (Exception ex)
            {
                BrinoviaAddin.Log.Error("Command " + kind + " failed", ex);
                result = CommandResult.Failure(ex.GetType().Name + ": " + ex.Message);
            }

            // On failure the edits were rolled back, so views or elements the queued actions refer
            // to may no longer exist; the actions are skipped.
            if (result.Ok)
            {
                foreach (var a in _afterCommit)
                {
                    // Each action is guarded on its own, so one refused view switch becomes a
                    // warning and the later actions still run.
                    try { a(); } catch (Exception ex) { _warnings.Add(ex.Message); }
                }
            }
            foreach (var w in _warnings)
            {
                // A warning already in the result's own list is not added twice, e.g. a command
                // failure message that also reached `_warnings`.
                if (!string.IsNullOrEmpty(w) && !result.Warnings.Contains(w)) result.Warnings.Add(w);
            }

            // The export runs last, after the commit and any view switch, so the image shows the
            // state the command produced.
            return new ExecutedCommand { Result = result, ScreenshotPath = Screenshot() };
        }

        // ---------------------------------------------------------------- transaction

        CommandResult InTransaction(string kind, object parsed)
        {
            // Receives Revit's failure messages during Commit; its lists are read after Commit
            // returns.
            var feedback = new FailureCollector();
            using (var tx = new Transaction(_doc, "BRINOVIA: " + kind))
            {
                // The preprocessor is attached before Start so it sees every failure raised by
                // this transaction; clearing after rollback drops the failures instead of
                // reporting them to the user.
                var options = tx.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(feedback);
                options.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(options);

                // Start fails, for example, while another transaction or a modal dialog is open;
                // the throw becomes a failed result in Run.
                if (tx.Start() != TransactionStatus.Started)
                    throw new CommandFailure("Revit would not start a change right now (is another command or dialog active?).");

                CommandResult result;
                try
                {
                    // The command method may throw part way through its edits; the rollback undoes
                    // them before the exception travels up to Run, which formats the message.
                    result = Dispatch(kind, parsed);
                }
                catch
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    throw;
                }

                // A command that returns a failure without throwing also has its partial edits
                // undone.
                if (!result.Ok)
                {
                    tx.RollBack();
                    return result;
                }

                // Commit runs the preprocessor; warnings are reported even when errors then force
                // a rollback.
                var status = tx.Commit();
                foreach (var w in feedback.Warnings) _warnings.Add("Revit: " + w);
                if (status != TransactionStatus.Committed)
                {
                    // The collected error texts explain the rollback; with none, the returned
                    // status names it instead.
                    var why = feedback.Errors.Count > 0 ? string.Join("; ", feedback.Errors) : "Revit rolled the change back (" + status + ")";
                    return CommandResult.Failure(kind + " was undone by Revit: " + why);
                }
                return result;
            }
        }

        /// <summary>
        /// Warnings are recorded and deleted, so Revit shows no warning dialog and the commit
        /// proceeds. Any error makes the preprocessor answer ProceedWithRollBack, which makes
        /// Commit return a non-committed status. Texts are kept once each, and a message whose
        /// description cannot be read is recorded as "Revit failure".
        /// </summary>
        class FailureCollector : IFailuresPreprocessor
        {
            public readonly List<string> Warnings = new List<string>();
            public readonly List<string> Errors = new List<string>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                bool hasErrors = false;
                foreach (var f in a.GetFailureMessages())
                {
                    var text = RevitUtil.Try(() => f.GetDescriptionText(), "Revit failure");
                    if (f.GetSeverity() == FailureSeverity.Warning)
                    {
                        if (!Warnings.Contains(text)) Warnings.Add(text);
                        a.DeleteWarning(f);
                    }
                    else
                    {
                        if (!Errors.Contains(text)) Errors.Add(text);
                        hasErrors = true;
                    }
                }
                return hasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        // ---------------------------------------------------------------- dispatch

        CommandResult Dispatch(string kind, object p)
        {
            // Each kind casts the parsed parameter object to its own type; an object of the wrong
            // type raises InvalidCastException, which Run reports with the exception type name.
            switch (kind)
            {
                case "screenshot": return Screenshot((ScreenshotParams)p);
                case "set_camera": return SetCamera((SetCameraParams)p);
                case "create_scene": return CreateScene((CreateSceneParams)p);
                case "set_tags": return SetTags((SetTagsParams)p);
                case "replace_material": return ReplaceMaterial((ReplaceMaterialParams)p);
                case "place_component": return PlaceComponent((PlaceComponentParams)p);
                case "move_component": return MoveComponent((MoveComponentParams)p);
                case "delete_component": return DeleteComponent((TargetParams)p);
                case "set_attributes": return SetAttributes((SetAttributesParams)p);
                case "list_components": return ListComponents((ListComponentsParams)p);
                case "create_wall": return CreateWall((CreateWallParams)p);
                case "create_floor": return CreateFloor((CreateFloorParams)p);
                case "create_room": return CreateRoom((CreateRoomParams)p);
                default:
                    // The message lists every known kind so the caller can correct a misspelled
                    // name.
                    throw new CommandFailure("Unknown command \"" + kind + "\". Known commands: " + string.Join(", ", CommandKinds.All) + ".");
            }
        }

        // ---------------------------------------------------------------- targets

        List<ElementDescriptor> Rows => _rows ?? (_rows = RevitUtil.TargetRows(_doc));

        /// <summary>
        /// Gathers what TargetResolver needs besides the rows: the ids currently selected in Revit,
        /// the distinct categories present, and every material name.
        /// </summary>
        List<ElementDescriptor> Resolve(JsonObject target, bool all)
        {
            var selected = new HashSet<string>();
            // Reading the selection can throw outside the UI context; the empty set then means no
            // selection.
            try
            {
                foreach (ElementId id in _uidoc.Selection.GetElementIds())
                    selected.Add(RevitUtil.Id(id));
            }
            catch (Exception) { /* selection unavailable in API context */ }

            var materials = new FilteredElementCollector(_doc).OfClass(typeof(DB.Material)).Select(m => m.Name).ToList();
            return TargetResolver.Resolve(Rows, target, all, selected, Rows.Select(r => r.Category).Distinct().ToList(), materials);
        }

        /// <summary>
        /// Turns a descriptor back into a live element; it returns null for a null descriptor or
        /// for a handle that is not an ElementId, and callers skip such rows.
        /// </summary>
        Element El(ElementDescriptor d)
        {
            var id = d?.Handle as ElementId;
            return id == null ? null : _doc.GetElement(id);
        }

        /// <summary>
        /// Gives at most three distinct labels, e.g. rows labelled Chair, Chair, Desk, Lamp, Sofa
        /// give "Chair, Desk, Lamp".
        /// </summary>
        static string Labels(IEnumerable<ElementDescriptor> rows)
            => string.Join(", ", rows.Select(r => r.Label).Distinct().Take(3));

        // ---------------------------------------------------------------- geometry

        static XYZ Ft(Pt p) => new XYZ(p.XFt, p.YFt, p.ZFt);

        /// <summary>
        /// Converts each coordinate from Revit's feet to inches, e.g. (1, 2.5, 0) becomes [12, 30,
        /// 0]; a null point stays null.
        /// </summary>
        static JsonArray Inch(XYZ p)
            => p == null ? null : new JsonArray(J.Num(Units.FeetToInches(p.X), 3), J.Num(Units.FeetToInches(p.Y), 3), J.Num(Units.FeetToInches(p.Z), 3));

        /// <summary>
        /// Rounds to two places with invariant formatting and appends an inch mark, e.g. 96.456
        /// gives 96.46".
        /// </summary>
        static string FmtIn(double inches) => Math.Round(inches, 2).ToString(CultureInfo.InvariantCulture) + "\"";

        /// <summary>
        /// A row for an element the describer cannot handle still carries its id as `pid`, so the
        /// caller can refer to it.
        /// </summary>
        JsonObject Row(Element e)
        {
            var d = RevitUtil.Describe(_doc, e);
            if (d == null) return new JsonObject { ["pid"] = RevitUtil.Id(e) };
            var o = d.Describe();
            o["bounds"] = d.Bounds();
            return o;
        }

        // ---------------------------------------------------------------- views

        View ActiveView => RevitUtil.Try(() => _uidoc.ActiveView, null);

        /// <summary>A 3D view that can be oriented: an existing non-template 3D, else the model's Default 3D.</summary>
        View3D Target3D()
        {
            // The active view is preferred so the user sees the change where they are looking; a
            // template cannot be oriented.
            if (ActiveView is View3D a && !a.IsTemplate) return a;
            var d = RevitUtil.Default3DView(_doc);
            if (d == null)
                throw new CommandFailure("This model has no 3D view. Open View > 3D View once in Revit, then try again.");
            return d;
        }

        /// <summary>
        /// Ask Revit to switch to <paramref name="v"/> after the transaction commits. Also records it
        /// for screenshots, so one camera command both sets the camera and exports what it produces.
        /// </summary>
        void Activate(View v)
        {
            // The view is recorded immediately for the export, but the switch itself waits for the
            // after-commit phase.
            if (v == null) return;
            _screenshotView = v;
            _afterCommit.Add(() =>
            {
                // Skips the assignment when the view is already active.
                if (_uidoc.ActiveView != null && _uidoc.ActiveView.Id == v.Id) return;
                // When direct assignment throws, RequestViewChange asks Revit to make the switch
                // later instead.
                try { _uidoc.ActiveView = v; }
                catch (Exception) { _uidoc.RequestViewChange(v); }
            });
        }

        /// <summary>
        /// Matching is case-insensitive and exact, and templates never match; by default only views
        /// that can be exported as images count. On a miss, the failure carries the closest view
        /// names ranked under the key "scene".
        /// </summary>
        View FindView(string name, bool imageableOnly = true)
        {
            var views = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && (!imageableOnly || v.IsImageable())).ToList();
            var m = views.FirstOrDefault(v => v.Name.CiEq(name));
            if (m != null) return m;
            throw new CommandFailure("View \"" + name + "\" not found", TargetResolver.Cands("scene", Fuzzy.Rank(views.Select(v => v.Name), name)));
        }

        // ---------------------------------------------------------------- view commands

        CommandResult Screenshot(ScreenshotParams p)
        {
            // Makes no model change: it only records which view, preset and width the export at
            // the end of Run will use.
            _screenshotWidth = p.Width;
            string what;
            if (p.Scene != null)
            {
                _screenshotView = FindView(p.Scene);
                what = "view \"" + _screenshotView.Name + "\"";
            }
            else if (p.View == null || p.View == "current")
            {
                what = "the current view";
            }
            else
            {
                // Any other view value is treated as a preset direction, applied to a 3D view
                // during the export only.
                _screenshotPreset = p.View;
                _screenshotView = Target3D();
                what = "the " + p.View + " view";
            }

            return CommandResult.Success("Screenshot of " + what,
                new JsonObject { ["scene"] = _screenshotView?.Name, ["view"] = p.View ?? "current", ["width"] = p.Width });
        }

        /// <summary>Export the chosen view (or the active one) to a PNG in the work folder; null on failure.</summary>
        string Screenshot()
        {
            try
            {
                // The active document is read again because `new_model` may have replaced it;
                // `_doc` is the fallback.
                var doc = _app.ActiveUIDocument?.Document ?? _doc;
                if (doc == null) return null;
                // A view created in a transaction that was rolled back no longer exists; it is
                // dropped in favour of the active view.
                if (_screenshotView != null && !_screenshotView.IsValidObject) _screenshotView = null;
                var view = _screenshotView ?? RevitUtil.Try(() => _app.ActiveUIDocument.ActiveView, null);
                // Views that cannot be exported as images, such as schedules, fall back to the
                // model's Default 3D view.
                if (!view.IsImageable()) view = RevitUtil.Default3DView(doc);
                if (view == null) return null;

                var dest = Path.Combine(_workDir, "screenshot.png");
                // The export happens inside the group before the rollback in the finally block, so
                // it captures the reoriented camera, and the orientation is undone even when the
                // export throws.
                if (_screenshotPreset != null && view is View3D v3)
                {
                    // A temporary orientation change, rolled back after the export, so the
                    // user's saved 3D view is not changed just because they asked for a screenshot.
                    using (var tg = new TransactionGroup(doc, "BRINOVIA: screenshot"))
                    {
                        tg.Start();
                        try
                        {
                            using (var tx = new Transaction(doc, "BRINOVIA: orient view"))
                            {
                                tx.Start();
                                ApplyPreset(doc, v3, _screenshotPreset);
                                tx.Commit();
                            }
                            ViewCapture.Export(doc, v3, _screenshotWidth, dest);
                        }
                        finally { tg.RollBack(); }
                    }
                    return dest;
                }
                // Without a preset, the export helper's return value is the path reported in the
                // receipt.
                return ViewCapture.Export(doc, view, _screenshotWidth, dest);
            }
            catch (Exception ex)
            {
                // A failed export only logs; the command result stands and the receipt carries no
                // image path.
                BrinoviaAddin.Log.Warn("Screenshot failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The extents of the model-category elements in the view, from their bounding boxes,
        /// stopping after 20000 elements. An empty view gives a default frame around the origin.
        /// </summary>
        static BoundingBoxXYZ ModelExtents(DB.Document doc, View view)
        {
            // Starting at the extreme values means the first counted box sets both corners.
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            int n = 0;
            const int cap = 20000;
            // Scoping the collector to the view limits the extents to elements in that view.
            foreach (var e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                if (n > cap) break;
                var cat = RevitUtil.Try(() => e.Category, null);
                // Annotation elements and elements without a category are skipped, so tags and
                // dimensions do not stretch the frame.
                if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                var bb = RevitUtil.Try(() => e.get_BoundingBox(null), null);
                if (bb == null) continue;
                n++;
                min[0] = Math.Min(min[0], bb.Min.X); min[1] = Math.Min(min[1], bb.Min.Y); min[2] = Math.Min(min[2], bb.Min.Z);
                max[0] = Math.Max(max[0], bb.Max.X); max[1] = Math.Max(max[1], bb.Max.Y); max[2] = Math.Max(max[2], bb.Max.Z);
            }
            // Also reached when every element lacked a bounding box or was not a model element.
            if (n == 0)
            {
                // An empty model: a sensible frame around the origin tile.
                return new BoundingBoxXYZ { Min = new XYZ(-25, -25, 0), Max = new XYZ(25, 25, 10) };
            }
            return new BoundingBoxXYZ { Min = new XYZ(min[0], min[1], min[2]), Max = new XYZ(max[0], max[1], max[2]) };
        }

        /// <summary>Unit look direction of the camera for a named view, in Revit feet.</summary>
        public static XYZ PresetForward(string preset)
        {
            // The eye is placed behind the centre along the reverse of this vector, so "front" (0,
            // 1, 0) puts the camera on the negative Y side looking toward positive Y. Any other
            // name, including a misspelling, gets the isometric direction (-1, 1, -1) normalised
            // to about (-0.577, 0.577, -0.577).
            switch (preset)
            {
                case "top": return new XYZ(0, 0, -1);
                case "front": return new XYZ(0, 1, 0);
                case "back": return new XYZ(0, -1, 0);
                case "left": return new XYZ(1, 0, 0);
                case "right": return new XYZ(-1, 0, 0);
                default: return new XYZ(-1, 1, -1).Normalize();
            }
        }

        /// <summary>
        /// A valid up vector for a look direction (the one that is not parallel to it), preferring
        /// the given hint. Returns a unit vector.
        /// </summary>
        static XYZ UpFor(XYZ forward, XYZ hint = null)
        {
            // Projects the hint onto the plane perpendicular to the look direction. For the
            // isometric forward (-0.577, 0.577, -0.577) and hint Z, the dot product is -0.577,
            // giving (-0.333, 0.333, 0.667) before normalising.
            var h = hint ?? DB.XYZ.BasisZ;
            // Gram-Schmidt: remove the component along forward.
            var u = h - forward.Multiply(h.DotProduct(forward));
            // A top view looks straight down along -Z, so the Z hint projects to zero length; the
            // Y axis is used instead, which puts positive Y at the top of the image.
            if (u.GetLength() < 1e-6)
                u = DB.XYZ.BasisY - forward.Multiply(DB.XYZ.BasisY.DotProduct(forward));
            return u.Normalize();
        }

        /// <summary>Frame the 3D view from a named side direction, fit to the model.</summary>
        static void ApplyPreset(Autodesk.Revit.DB.Document doc, View3D v, string preset)
        {
            // Locked 3D views reject SetOrientation, so the check gives a readable message instead
            // of a Revit exception.
            if (preset == null || preset == "current") return;
            if (v.IsLocked)
                throw new CommandFailure("The 3D view \"" + v.Name + "\" is locked. Unlock it in Revit (or name another view) and try again.");

            var box = ModelExtents(doc, v);
            var center = (box.Min + box.Max) / 2.0;
            // The diagonal is at least 10 feet so tiny or single-element models are not framed too
            // closely. For a box from (0,0,0) to (40,30,0), the diagonal is 50 and the centre is
            // (20,15,0).
            var diag = Math.Max((box.Max - box.Min).GetLength(), 10.0);
            var forward = PresetForward(preset);
            // The eye sits 1.5 diagonals back from the centre; in the example, "front" puts it 75
            // feet along -Y at (20,-60,0).
            var eye = center - forward.Multiply(diag * 1.5);
            v.SetOrientation(new ViewOrientation3D(eye, UpFor(forward), forward));
        }

        /// <summary>
        /// Takes the first view family type of the 3D family; creating a new 3D view needs one.
        /// </summary>
        ViewFamilyType ThreeDType() =>
            new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == DB.ViewFamily.ThreeDimensional)
            ?? throw new CommandFailure("This model has no 3D view type.");

        /// <summary>Revit view names must be unique and not empty; append 2, 3… on collision.</summary>
        string UniqueViewName(string wanted)
        {
            // Names are compared case-insensitively against every view, templates included. If
            // "Lobby" and "Lobby 2" exist, the loop returns "Lobby 3".
            var used = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            string safe = RevitUtil.SafeViewName(wanted), candidate = safe;
            for (int i = 2; used.Contains(candidate); i++) candidate = safe + " " + i;
            return candidate;
        }

        /// <summary>
        /// Only the first of scene, preset, eye and look_at that is present applies; perspective
        /// and fov are then handled on the resulting view.
        /// </summary>
        CommandResult SetCamera(SetCameraParams p)
        {
            View3D target = null;
            string label;

            if (p.Scene != null)
            {
                // A scene may be a plan or section; the target then stays null unless a projection
                // change is requested below.
                var v = FindView(p.Scene);
                Activate(v);
                target = v as View3D;
                label = "Switched to view \"" + v.Name + "\"";
            }
            else if (p.View != null && p.View != "current")     // a preset named a camera
            {
                target = Target3D();
                // Unlike the screenshot preset, this orientation is part of the committed
                // transaction, so it stays on the saved view.
                ApplyPreset(_doc, target, p.View);
                Activate(target);
                // Queued after Activate, so the view is already open when the zoom looks for it
                // among the open UI views.
                ZoomToFitAfter(target);
                label = "Camera set to the " + p.View + " view";
            }
            else if (p.Eye != null)
            {
                target = Target3D();
                // Checked here because SetOrientation on a locked view would otherwise raise a
                // Revit exception.
                if (target.IsLocked)
                    throw new CommandFailure("The 3D view \"" + target.Name + "\" is locked. Unlock it in Revit and try again.");
                var eye = Ft(p.Eye.Value);
                var at = Ft(p.Target.Value);
                var forward = (at - eye);
                // Coincident points give no direction, so they are rejected before normalising a
                // zero vector.
                if (forward.GetLength() < 1e-6)
                    throw new CommandFailure("`eye` and `target` must be different points.");
                forward = forward.Normalize();

                // A requested up vector is re-projected to be perpendicular to the look direction;
                // without one, world Z is used.
                var up = UpFor(forward, p.Up == null ? null : new XYZ(p.Up.Value.X, p.Up.Value.Y, p.Up.Value.Z));
                target.SetOrientation(new ViewOrientation3D(eye, up, forward));
                Activate(target);
                label = "Camera moved to " + p.Eye.Value + " looking at " + p.Target.Value;
            }
            else if (p.LookAt != null)
            {
                // Every match is framed; ShowElements waits for the commit. This branch sets no
                // target view, so no camera data is returned unless a projection change creates
                // one.
                var targets = Resolve(p.LookAt, all: true);
                var ids = targets.Select(r => r.Handle).OfType<ElementId>().ToList();
                _afterCommit.Add(() => _uidoc.ShowElements(ids));
                label = "Zoomed to " + Labels(targets);
            }
            else
            {
                label = "Camera projection updated";
            }

            if (p.Perspective != null)
            {
                // A projection request without a chosen view applies to the active or Default 3D
                // view.
                target = target ?? Target3D();
                if (target.IsPerspective != p.Perspective.Value)
                {
                    // Revit cannot flip an existing 3D view between perspective and orthographic:
                    // the projection is fixed when the view is created. Make a new view of the
                    // chosen kind from the current camera.
                    var type = ThreeDType();
                    var made = p.Perspective.Value ? View3D.CreatePerspective(_doc, type.Id) : View3D.CreateIsometric(_doc, type.Id);
                    // The new view copies the current camera, so only the projection differs.
                    made.SetOrientation(target.GetOrientation());
                    made.Name = UniqueViewName(p.Perspective.Value ? "BRINOVIA Perspective" : "BRINOVIA Isometric");
                    Activate(made);
                    ZoomToFitAfter(made);
                    _warnings.Add("Revit cannot switch an existing view between perspective and isometric; created the view \"" + made.Name + "\" with the same camera.");
                    // The new view becomes the target, so the camera data below describes the view
                    // the user is switched to.
                    target = made;
                }
            }
            if (p.Fov != null) _warnings.Add("Revit's API has no field-of-view setting; fov was ignored (crop the perspective view instead).");

            var data = new JsonObject();
            if (target != null)
            {
                // The orientation stores no target point, so one is reported 10 feet along the
                // look direction: eye (0,0,5) looking along +Y gives target [0, 120, 60] in
                // inches. The up vector is unitless and is not converted.
                var o = target.GetOrientation();
                data["camera"] = new JsonObject
                {
                    ["view"] = target.Name,
                    ["eye"] = Inch(o.EyePosition),
                    ["target"] = Inch(o.EyePosition + o.ForwardDirection.Multiply(10)),
                    ["up"] = new JsonArray(J.Num(o.UpDirection.X, 4), J.Num(o.UpDirection.Y, 4), J.Num(o.UpDirection.Z, 4)),
                    ["perspective"] = target.IsPerspective
                };
            }

            return CommandResult.Success(label, data);
        }

        /// <summary>
        /// Acts only on views open in the UI; a view that is not open by then is not zoomed.
        /// </summary>
        void ZoomToFitAfter(View v) => _afterCommit.Add(() =>
        {
            foreach (var view in _uidoc.GetOpenUIViews())
                if (view.ViewId == v.Id) { view.ZoomToFit(); return; }
        });

        CommandResult CreateScene(CreateSceneParams p)
        {
            // The active view is the camera to save; without an active view, the model's Default 3D.
            var active = ActiveView;
            // A view that cannot be duplicated, such as a schedule or template, is replaced by a
            // 3D view as the source.
            var source = active != null && !active.IsTemplate && RevitUtil.Try(() => active.CanViewBeDuplicated(ViewDuplicateOption.Duplicate), false) ? active : Target3D();

            // The existing-name check ignores templates, but the name for a new view is checked
            // against templates too.
            var existing = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name.CiEq(p.Name));

            ElementId newId;
            if (existing != null)
            {
                // Replacement needs opt-in because it overwrites the saved camera of a view the
                // user may rely on.
                if (!p.Replace)
                    throw new CommandFailure("A view named \"" + existing.Name + "\" already exists. Set replace: true to update it to the current view.");
                var target = existing as View3D;
                var src = source as View3D;
                // Only a 3D-to-3D update is possible, since the camera is copied through the 3D
                // orientation.
                if (target != null && src != null)
                {
                    if (target.IsLocked) throw new CommandFailure("The view \"" + target.Name + "\" is locked.");
                    target.SetOrientation(src.GetOrientation());
                    _screenshotView = target;
                    return CommandResult.Success("Updated view \"" + target.Name + "\" to the current camera",
                        new JsonObject { ["name"] = target.Name, ["pid"] = RevitUtil.Id(target), ["replaced"] = true });
                }
                throw new CommandFailure("\"" + existing.Name + "\" is not a 3D view, so it cannot be updated to the current camera. Choose another name.");
            }

            // The Duplicate option copies the view and its settings without view-specific
            // detailing.
            newId = source.Duplicate(ViewDuplicateOption.Duplicate);
            var v = _doc.GetElement(newId) as View;
            // The name is made unique, so a request for "Lobby" when a template is called "Lobby"
            // yields "Lobby 2".
            v.Name = UniqueViewName(p.Name);
            _screenshotView = v;
            return CommandResult.Success("Created view \"" + v.Name + "\" from \"" + source.Name + "\"",
                new JsonObject { ["name"] = v.Name, ["pid"] = RevitUtil.Id(v), ["source"] = source.Name, ["replaced"] = false });
        }

        CommandResult SetTags(SetTagsParams p)
        {
            // Visibility is changed only in the active view, not in every view.
            var view = ActiveView ?? throw new CommandFailure("No active view in Revit.");
            var cats = new List<Category>();
            // Only categories the view allows to be hidden are candidates, so tags never match
            // categories the view cannot toggle.
            foreach (Category c in _doc.Settings.Categories)
                if (c != null && RevitUtil.Try(() => view.CanCategoryBeHidden(c.Id), false)) cats.Add(c);

            var changed = new List<string>();
            foreach (var tag in p.Tags)
            {
                // Each tag takes the first category that matches; a tag matching none becomes a
                // warning and does not stop the others.
                var cat = cats.FirstOrDefault(x => TargetResolver.CategoryMatches(x.Name, tag));
                if (cat == null)
                {
                    _warnings.Add("Category \"" + tag + "\" not found in this view");
                    continue;
                }
                try
                {
                    view.SetCategoryHidden(cat.Id, !p.Visible);
                    changed.Add(cat.Name);
                }
                catch (Exception ex)
                {
                    // A view template's override parameters can lock this down; say so rather than pretend.
                    _warnings.Add("Could not change \"" + cat.Name + "\" in \"" + view.Name + "\" (" + ex.Message + "). A view template may control visibility.");
                }
            }
            // The command fails only when no tag worked at all; the suggestions are ranked against
            // the first tag.
            if (changed.Count == 0)
                throw new CommandFailure("None of the categories matched in \"" + view.Name + "\": " + string.Join(", ", p.Tags),
                    TargetResolver.Cands("tag", Fuzzy.Rank(cats.Select(c => c.Name), p.Tags[0])));

            _screenshotView = view;
            // The Replace turns a "categorys" form produced by Plural into "categories".
            return CommandResult.Success((p.Visible ? "Showed " : "Hid ") + changed.Count.Plural("category").Replace("categorys", "categories")
                    + " in \"" + view.Name + "\": " + string.Join(", ", changed),
                new JsonObject { ["tags"] = J.Strings(changed), ["visible"] = p.Visible, ["view"] = view.Name });
        }

        // ---------------------------------------------------------------- materials

        Material FindOrCreateMaterial(MaterialSpec spec, out bool created)
        {
            // A named material is reused or, when a colour is given, created; a colour alone
            // reuses or creates a material named after the hex code; neither is a failure. Any
            // colour is then applied, and an optional rename follows.
            created = false;
            var materials = new FilteredElementCollector(_doc).OfClass(typeof(DB.Material)).Cast<DB.Material>().ToList();

            Material m = null;
            byte r = 0, g = 0, b = 0;
            // An unparseable colour string counts as no colour, so a missing named material then
            // fails instead of being created.
            bool hasColor = spec.Color != null && Text.TryParseHexColor(spec.Color, out r, out g, out b);
            if (spec.TextureUrl != null)
                _warnings.Add("texture_url is not applied in Revit (v0.1.0 sets material names and colours only).");

            if (spec.Name != null)
            {
                m = materials.FirstOrDefault(x => x.Name.CiEq(spec.Name));
                if (m == null)
                {
                    if (!hasColor)
                        throw new CommandFailure("Material \"" + spec.Name + "\" not found in this model (add a color to create it).",
                            TargetResolver.Cands("material", Fuzzy.Rank(materials.Select(x => x.Name), spec.Name)));
                    // Material.Create returns an id, so the element is fetched to get the material
                    // itself.
                    m = (Material)_doc.GetElement(DB.Material.Create(_doc, spec.Name));
                    created = true;
                }
                else if (hasColor)
                {
                    _warnings.Add("Changed the colour of the existing material \"" + m.Name + "\" (everything using it changes).");
                }
            }
            else if (hasColor)
            {
                // A colour-only material is named after its hex code, for example "#aabbcc"
                // becomes "BRINOVIA AABBCC", so repeating the same colour reuses one material.
                var name = "BRINOVIA " + spec.Color.ToUpperInvariant().TrimStart('#');
                // The lookup is case-insensitive, so "#aabbcc" and "#AABBCC" both reuse the same
                // material.
                m = materials.FirstOrDefault(x => x.Name.CiEq(name));
                if (m == null) { m = (Material)_doc.GetElement(DB.Material.Create(_doc, name)); created = true; }
            }
            else
            {
                throw new CommandFailure("Revit v0.1.0 cannot apply a texture image. Give material: {name} of a material in the model, or {color: '#rrggbb'}.");
            }

            if (hasColor)
            {
                // Applies to a newly created material as well as to an existing one.
                m.Color = new DB.Color(r, g, b);
                // Show the colour in shaded display instead of the render appearance.
                RevitUtil.Try(() => { m.UseRenderAppearanceForShading = false; return true; }, false);
            }
            // A rename is skipped when the new name equals the current one, ignoring case, and
            // refused with a warning when another material already has it.
            if (spec.NewName != null && !spec.NewName.CiEq(m.Name))
            {
                if (materials.Any(x => x.Name.CiEq(spec.NewName)))
                    _warnings.Add("A material named \"" + spec.NewName + "\" already exists; kept \"" + m.Name + "\".");
                else
                    m.Name = spec.NewName;
            }

            return m;
        }

        /// <summary>
        /// A parameter counts when it stores an element id and its data type is a material
        /// reference; a definition that throws on the check counts as no.
        /// </summary>
        static bool IsMaterialParam(Parameter p)
        {
            try { return p.StorageType == StorageType.ElementId && p.Definition.GetDataType() == SpecTypeId.Reference.Material; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes the material to every writable material parameter and counts the ones Revit
        /// accepted; a parameter that throws or refuses is skipped. A null element gives 0.
        /// </summary>
        static int SetMaterialParams(Element e, ElementId mid)
        {
            int set = 0;
            if (e == null) return 0;
            foreach (Parameter p in e.Parameters)
            {
                if (p != null && !p.IsReadOnly && IsMaterialParam(p))
                {
                    try { if (p.Set(mid)) set++; } catch (Exception) { }
                }
            }
            return set;
        }

        /// <summary>Paint each face of a host element (or a part of it) with the material.</summary>
        int PaintFaces(Element e, ElementId mid)
        {
            // Only solids at the top level of the geometry are painted; face references are
            // computed because painting needs them.
            int n = 0;
            var geom = e.get_Geometry(new Options { ComputeReferences = true });
            if (geom == null) return 0;
            foreach (GeometryObject go in geom)
            {
                var solid = go as Solid;
                if (solid == null || solid.Faces.Size == 0) continue;
                foreach (Face f in solid.Faces)
                {
                    // Each face counts only when Paint returns without throwing.
                    try { _doc.Paint(e.Id, f, mid); n++; }
                    catch (Exception) { /* some faces refuse paint; keep going */ }
                }
            }
            return n;
        }

        CommandResult ReplaceMaterial(ReplaceMaterialParams p)
        {
            // Targets are resolved before the material is created, so a creation that fails leaves
            // nothing changed in the transaction to undo.
            var targets = Resolve(p.Target, p.All);
            var material = FindOrCreateMaterial(p.Material, out var created);
            int set = 0, faces = 0;
            var typesDone = new HashSet<long>();
            var changed = new List<ElementDescriptor>();

            // Each element tries, in order, its own material parameters, painting its faces for
            // walls, floors and other host objects, then its type's material parameters.
            foreach (var row in targets)
            {
                var e = El(row);
                if (e == null) continue;

                if (SetMaterialParams(e, material.Id) > 0)
                {
                    set++;
                    changed.Add(row);
                }
                else if (e is HostObject && PaintFaces(e, material.Id) is int n && n > 0)
                {
                    faces += n;
                    set++;
                    changed.Add(row);
                }
                else
                {
                    var type = _doc.GetElement(e.GetTypeId());
                    // Three chairs sharing one type whose material lives on the type: the first
                    // sets the type and warns, and the next two count as changed without setting
                    // it again.
                    if (type != null && typesDone.Contains(type.Id.Value))
                    {
                        set++;  // its type was already changed this call
                        changed.Add(row);
                    }
                    else if (type != null && SetMaterialParams(type, material.Id) > 0)
                    {
                        typesDone.Add(type.Id.Value);
                        set++;
                        changed.Add(row);
                        _warnings.Add("\"" + row.Label + "\" takes its material from its type \"" + type.Name + "\", so every instance of that type changed.");
                    }
                    else
                    {
                        _warnings.Add("\"" + row.Label + "\" has no material parameter BRINOVIA can set.");
                    }
                }
            }

            // Partial success is allowed; only a run where no target changed becomes a failure and
            // rolls back.
            if (set == 0)
                throw new CommandFailure("None of the targets has a material BRINOVIA can change (no Material parameter, not a paintable wall/floor).");

            var note = faces > 0 ? " (" + faces.Plural("face") + " painted)" : "";
            var label = "Applied \"" + material.Name + "\" to " + Labels(changed) + note;
            return CommandResult.Success(label, new JsonObject
            {
                ["material"] = material.Name,
                ["created"] = created,
                ["elements"] = set,
                ["faces"] = faces,
                ["targets"] = J.Array(changed, r => r.Describe())
            });
        }

        // ---------------------------------------------------------------- component families

        FamilySymbol FindSymbol(string definition)
        {
            // Matching runs "Family: Type" (with or without a space before the colon), then a bare
            // type name, then a bare family name; all are case-insensitive.
            var all = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            var want = definition.Trim();
            // "Family: Type" first, then a bare type name, then a bare family name.
            var byFull = all.Where(s => FamilyTypeName(s).CiEq(want) || (RevitUtil.Try(() => s.FamilyName, "") + " : " + s.Name).CiEq(want)).ToList();
            var byType = byFull.Count > 0 ? byFull : all.Where(s => s.Name.CiEq(want)).ToList();
            // The family-name fallback is only tried when neither full nor type-name matching
            // found anything; a family with several types uses its first and warns.
            if (byType.Count == 0)
            {
                var byFam = all.Where(s => RevitUtil.Try(() => s.FamilyName, "").CiEq(want)).ToList();
                if (byFam.Count > 0)
                {
                    if (byFam.Count > 1) _warnings.Add("Family \"" + want + "\" has " + byFam.Count + " types; used \"" + byFam[0].Name + "\" (name \"Family: Type\" to choose).");
                    return byFam[0];
                }
            }
            if (byType.Count == 1) return byType[0];
            // A bare type name shared by several families, e.g. "Standard" in two families, is
            // ambiguous; the failure lists up to the usual number of "Family: Type" candidates.
            if (byType.Count > 1)
                throw new CommandFailure(byType.Count + " loaded types are called \"" + want + "\". Say which one as \"Family: Type\".",
                    TargetResolver.Cands("definition", byType.Select(FamilyTypeName).Take(Fuzzy.MaxCandidates)));
            throw new CommandFailure("No loaded family type matches \"" + want + "\". Load the family in Revit (Insert > Load Family) or pass source.asset_url to an .rfa.",
                TargetResolver.Cands("definition", Fuzzy.Rank(all.Select(FamilyTypeName), want)));
        }

        /// <summary>Load an .rfa into the project (overwriting an already-loaded copy) and pick its type.</summary>
        FamilySymbol LoadFromFile(string path, string definition)
        {
            // When LoadFamily reports no load or gives no family, the already-loaded family is
            // looked up by the file name without extension, e.g. "Desk.rfa" gives "Desk".
            if (!_doc.LoadFamily(path, out var fam) || fam == null)
            {
                var stem = Path.GetFileNameWithoutExtension(path);
                fam = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name.CiEq(stem));
                if (fam == null) throw new CommandFailure("Revit could not load the family file " + Path.GetFileName(path) + ".");
                _warnings.Add("Family \"" + fam.Name + "\" was already loaded; used the loaded version.");
            }
            var types = fam.GetFamilySymbolIds().Select(id => _doc.GetElement(id)).OfType<FamilySymbol>().ToList();
            if (types.Count == 0) throw new CommandFailure("The family \"" + fam.Name + "\" has no types.");
            // The requested definition may be a type name or "Family: Type"; no match, or no
            // definition, falls back to the family's first type without a warning.
            if (definition != null)
            {
                var t = types.FirstOrDefault(x => x.Name.CiEq(definition) || (fam.Name + ": " + x.Name).CiEq(definition));
                if (t != null) return t;
            }
            return types[0];
        }

        /// <summary>
        /// Works in the descriptor's inches: bounds (0,0,30) to (48,24,60) give (24, 12, 30), the
        /// bottom centre. Without bounds it uses the location, then the origin.
        /// </summary>
        static double[] Center(ElementDescriptor r)
            => r.BoundsMin != null ? new[] { (r.BoundsMin[0] + r.BoundsMax[0]) / 2, (r.BoundsMin[1] + r.BoundsMax[1]) / 2, r.BoundsMin[2] }
                                   : (r.Location ?? new double[3]);

        CommandResult PlaceComponent(PlaceComponentParams p)
        {
            var symbol = p.AssetUrl != null
                ? LoadFromFile(_prep.FamilyPath ?? throw new CommandFailure("The family file was not downloaded."), p.Definition)
                : FindSymbol(p.Definition);
            // An inactive type cannot be placed; the regeneration makes the activation take effect
            // before NewFamilyInstance.
            if (!symbol.IsActive) { symbol.Activate(); _doc.Regenerate(); }

            ElementDescriptor anchor = null, replaced = null;
            // Anchored modes use only the first resolved target, since resolution is asked for a
            // single match.
            if (p.Mode == "on_top_of" || p.Mode == "next_to" || p.Mode == "replace")
            {
                anchor = Resolve(p.Anchor, false).First();
                if (p.Mode == "replace") replaced = anchor;
            }
            // The anchor element is passed so its level can inform the choice when no level is
            // named.
            var level = RevitUtil.FindLevel(_doc, p.Level, ActiveView, _warnings, El(anchor));

            XYZ pt;
            string where;
            // Stored in radians and increased in replace mode, so the new element keeps the old
            // one's facing.
            double rot = Units.DegToRad(p.RotationDeg);
            switch (p.Mode)
            {
                case "at":
                {
                    var at = p.At.Value;
                    // A zero Z means on the level, e.g. at (10, 20, 0) on a level at 12 ft is
                    // placed at Z 12; any other Z is used as given.
                    double z = Math.Abs(at.Z) < 1e-9 ? level.Elevation : at.ZFt;
                    pt = new XYZ(at.XFt, at.YFt, z);
                    where = "at " + at;
                    break;
                }
                case "on_top_of":
                {
                    // The top of the anchor's bounds, converted from inches: a table top at 30 in
                    // gives 2.5 ft.
                    double zTop = anchor.BoundsMax != null ? Units.InchesToFeet(anchor.BoundsMax[2]) : level.Elevation;
                    pt = anchor.BoundsMax != null
                        ? new XYZ(Units.InchesToFeet(Center(anchor)[0]), Units.InchesToFeet(Center(anchor)[1]), zTop)
                        : new XYZ(Units.InchesToFeet(Center(anchor)[0]), Units.InchesToFeet(Center(anchor)[1]), level.Elevation);
                    where = "on top of " + anchor.Label;
                    break;
                }
                case "next_to":
                {
                    // Starts at the anchor's bottom centre; NudgeNextTo then slides the instance
                    // sideways once its size is known.
                    var c = Center(anchor);
                    pt = new XYZ(Units.InchesToFeet(c[0]), Units.InchesToFeet(c[1]), Units.InchesToFeet(c[2]));
                    where = p.Side + " of " + anchor.Label;
                    break;
                }
                case "replace":
                {
                    var e = El(anchor);
                    // The anchor's location, or the origin on the level when it has none; the
                    // anchor is deleted only after the new instance exists.
                    pt = RevitUtil.LocationFt(e) ?? new XYZ(0, 0, level.Elevation);
                    if (e?.Location is LocationPoint lp) rot += RevitUtil.Try(() => lp.Rotation, 0.0);
                    where = "in place of " + anchor.Label;
                    break;
                }
                default:
                    // Any unrecognised mode also lands here, at the origin on the level.
                    pt = new XYZ(0, 0, level.Elevation);
                    where = "at the origin";
                    _warnings.Add("No position given; placed at the model origin.");
                    break;
            }

            FamilyInstance inst;
            try
            {
                // This overload places a free-standing instance on the level; families that
                // require a host throw, and the message explains that.
                inst = _doc.Create.NewFamilyInstance(pt, symbol, level, StructuralType.NonStructural);
            }
            catch (Exception ex)
            {
                throw new CommandFailure("Revit could not place \"" + symbol.FamilyName + ": " + symbol.Name + "\" (" + ex.Message +
                                         "). Families that need a host (a wall or face, e.g. doors, windows, wall lights) cannot be placed from BRINOVIA chat in v0.1.0.");
            }

            // The height above the level becomes the instance offset, e.g. a point at 12.5 ft on a
            // level at 10 ft gives 2.5 ft.
            SetOffset(inst, pt.Z - level.Elevation);
            // Regenerating updates the instance's bounding box, which the next-to nudge reads.
            _doc.Regenerate();

            if (p.Mode == "next_to") NudgeNextTo(inst, anchor, p);

            if (Math.Abs(rot) > 1e-9)
            {
                // Rotates about a vertical axis through the instance's own location, so it turns
                // in place rather than swinging around the origin.
                var pivot = RevitUtil.LocationFt(inst) ?? pt;
                ElementTransformUtils.RotateElement(_doc, inst.Id, Line.CreateBound(pivot, pivot + XYZ.BasisZ), rot);
            }

            var name = p.Name;
            if (replaced != null)
            {
                // A replacement with no name of its own inherits the replaced element's name.
                if (string.IsNullOrEmpty(name)) name = replaced.Name;
                _doc.Delete((ElementId)replaced.Handle);
            }
            // The name is written to the Mark parameter; failure to set it is ignored.
            if (!string.IsNullOrEmpty(name))
                RevitUtil.Try(() => inst.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(name) ?? false, false);
            if (p.HasSize)
                _warnings.Add("`size` is ignored in Revit: sizes come from the family type. Pick a type with the size you want.");

            _doc.Regenerate();
            var defn = symbol.FamilyName + ": " + symbol.Name;
            var label = replaced == null
                ? "Placed " + (string.IsNullOrEmpty(name) ? defn : name + " (" + defn + ")") + " " + where
                : "Replaced " + replaced.Label + " with " + defn;

            var data = Row(inst);
            data["definition"] = defn;
            data["level_used"] = level.Name;
            data["rotation_deg"] = p.RotationDeg;
            data["replaced_pid"] = replaced?.Id;
            return CommandResult.Success(label, data);
        }

        /// <summary>Sets the offset above the level on the first writable of the elevation / sill height parameters.</summary>
        static void SetOffset(FamilyInstance inst, double offsetFt)
        {
            // Elevation is tried before sill height, and only the first writable one is set.
            foreach (var bip in new[] { BuiltInParameter.INSTANCE_ELEVATION_PARAM, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM })
            {
                var prm = RevitUtil.Try(() => inst.get_Parameter(bip), null);
                if (prm != null && !prm.IsReadOnly)
                {
                    RevitUtil.Try(() => prm.Set(offsetFt), false);
                    return;
                }
            }
        }

        /// <summary>Move the instance beside the anchor on the chosen side, leaving the gap between them.</summary>
        void NudgeNextTo(FamilyInstance inst, ElementDescriptor anchor, PlaceComponentParams p)
        {
            // Along X for left and right, along Y otherwise; right and back move positive, so any
            // other side is treated as front. With the anchor spanning 0 to 4 ft, a 0.5 ft gap and
            // a 2 ft wide instance centred at 2 ft, right gives 2 + (2 + 0.5 + 1) - 2 = 3.5,
            // leaving the instance from 4.5 to 6.5 ft.
            var bb = inst.get_BoundingBox(null);
            // No instance box or no anchor bounds leaves the instance at the anchor's centre.
            if (bb == null || anchor.BoundsMin == null) return;
            int axis = p.Side == "left" || p.Side == "right" ? 0 : 1;
            int sign = p.Side == "right" || p.Side == "back" ? 1 : -1;
            double size = (Get(bb.Max, axis) - Get(bb.Min, axis)) / 2.0;
            double at = (Get(bb.Max, axis) + Get(bb.Min, axis)) / 2.0;
            double aMin = Units.InchesToFeet(anchor.BoundsMin[axis]), aMax = Units.InchesToFeet(anchor.BoundsMax[axis]);
            double want = (aMin + aMax) / 2.0 + sign * ((aMax - aMin) / 2.0 + Units.InchesToFeet(p.Gap) + size) - at;
            var move = axis == 0 ? new XYZ(want, 0, 0) : new XYZ(0, want, 0);
            if (Math.Abs(want) > 1e-9) ElementTransformUtils.MoveElement(_doc, inst.Id, move);
        }

        /// <summary>
        /// Only X and Y are needed, since the nudge stays horizontal.
        /// </summary>
        static double Get(XYZ v, int i) => i == 0 ? v.X : v.Y;

        // ---------------------------------------------------------------- move / delete / set

        CommandResult MoveComponent(MoveComponentParams p)
        {
            // Pinned elements are skipped with a warning and the rest still move; the command
            // fails only when nothing could move.
            var targets = Resolve(p.Target, p.All);
            var moved = new List<Element>();
            foreach (var row in targets)
            {
                var e = El(row);
                if (e == null) continue;
                if (e.Pinned) { _warnings.Add("\"" + row.Label + "\" is pinned in Revit; unpin it to let BRINOVIA move it."); continue; }

                XYZ delta = null;
                // `to` is absolute: the delta is from the element's location, or from the origin
                // when it has none; location (10,0,0) moved to (12,3,0) gives (2,3,0). When both
                // are set, `to` wins.
                if (p.To != null) delta = Ft(p.To.Value) - (RevitUtil.LocationFt(e) ?? XYZ.Zero);
                else if (p.By != null) delta = Ft(p.By.Value);

                if (delta != null && delta.GetLength() > 1e-9) ElementTransformUtils.MoveElement(_doc, e.Id, delta);

                if (Math.Abs(p.RotateDeg) > 1e-9)
                {
                    // The rotation runs after the move, about a vertical axis through the
                    // element's new location.
                    var where = RevitUtil.LocationFt(e) ?? XYZ.Zero;
                    ElementTransformUtils.RotateElement(_doc, e.Id, Line.CreateBound(where, where + XYZ.BasisZ), Units.DegToRad(p.RotateDeg));
                }
                moved.Add(e);
            }
            if (moved.Count == 0) throw new CommandFailure("Nothing was moved (every target is pinned).");
            _doc.Regenerate();

            var how = new List<string>();
            if (p.To != null) how.Add("to " + p.To.Value);
            if (p.By != null) how.Add("by " + p.By.Value);
            if (Math.Abs(p.RotateDeg) > 1e-9) how.Add("rotated " + Math.Round(p.RotateDeg, 1).ToString(CultureInfo.InvariantCulture) + "°");
            // The label lists only targets that moved, so skipped pinned ones are not named.
            var label = "Moved " + string.Join(", ", targets.Where(r => moved.Any(m => RevitUtil.Id(m) == r.Id)).Select(r => r.Label).Distinct().Take(3))
                        + " " + string.Join(", ", how);
            return CommandResult.Success(label, new JsonObject { ["moved"] = J.Array(moved, Row) });
        }

        CommandResult DeleteComponent(TargetParams p)
        {
            // Elements are collected first and deleted in one call; Revit may also delete elements
            // that depend on them.
            var targets = Resolve(p.Target, p.All);
            var deleted = new List<ElementDescriptor>();
            foreach (var row in targets)
            {
                var e = El(row);
                if (e == null) continue;
                if (e.Pinned) { _warnings.Add("\"" + row.Label + "\" is pinned in Revit and was not deleted."); continue; }
                deleted.Add(row);
            }
            if (deleted.Count == 0) throw new CommandFailure("Nothing was deleted (every target is pinned).");
            _doc.Delete(deleted.Select(r => (ElementId)r.Handle).ToList());
            return CommandResult.Success("Deleted " + deleted.Count.Plural("element") + ": " + Labels(deleted),
                new JsonObject { ["deleted"] = J.Array(deleted, r => r.Describe()) });
        }

        /// <summary>A parameter by name: room name and number, then common built-in parameters, then a lookup by name.</summary>
        static Parameter Lookup(Element e, string name)
        {
            // Room name and number are read from the room-specific built-ins first; then the
            // common built-in names in KnownParams; then any parameter with that name.
            if (e == null) return null;

            if (e is DB.Architecture.Room)
            {
                if (name.CiEq("Name")) return e.get_Parameter(BuiltInParameter.ROOM_NAME);
                if (name.CiEq("Number")) return e.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            }
            if (KnownParams.TryGetValue(name, out var bip))
            {
                var bipParam = RevitUtil.Try(() => e.get_Parameter(bip), null);
                if (bipParam != null) return bipParam;
            }
            return RevitUtil.Try(() => e.LookupParameter(name), null);
        }

        static void SetValue(Parameter p, string value)
        {
            // Text is converted according to how the parameter stores its value; failures throw
            // with a short reason that SetAttributes appends to the element in a warning.
            switch (p.StorageType)
            {
                case StorageType.String:
                    if (!p.Set(value ?? "")) throw new InvalidOperationException("Revit refused the value");
                    break;
                case StorageType.Integer:
                {
                    var s = (value ?? "").Trim().ToLowerInvariant();
                    int i;
                    // Boolean words and the empty string map to 1 or 0 before trying a whole
                    // number.
                    if (s == "true" || s == "yes" || s == "on") i = 1;
                    else if (s == "false" || s == "no" || s == "off" || s == "") i = 0;
                    else if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                    {
                        // Yes/no parameters and choice lists name their states as text.
                        if (RevitUtil.Try(() => p.SetValueString(value), false)) break;
                        throw new InvalidOperationException("expects a whole number");
                    }
                    if (!p.Set(i)) throw new InvalidOperationException("Revit refused the value");
                    break;
                }
                case StorageType.Double:
                {
                    // Text with units (e.g. "2'8\"") first; a bare number is taken as inches for lengths.
                    bool isLen = RevitUtil.Try(() => p.Definition.GetDataType() == SpecTypeId.Length, false);
                    bool bare = double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d);
                    if (!(isLen && bare) && RevitUtil.Try(() => p.SetValueString(value), false)) break;
                    if (!bare) throw new InvalidOperationException("expects a number");
                    if (!p.Set(isLen ? Units.InchesToFeet(d) : d)) throw new InvalidOperationException("Revit refused the value");
                    break;
                }
                default:
                    // Element-id parameters and any other storage kind are refused, since text
                    // cannot name an element here.
                    throw new InvalidOperationException("is a reference to another element; BRINOVIA cannot set it by text");
            }
        }

        /// <summary>
        /// Each attribute is set on the element, or on its type when the instance lacks a writable
        /// parameter; failures become warnings and the command fails only when nothing was set.
        /// </summary>
        CommandResult SetAttributes(SetAttributesParams p)
        {
            var targets = Resolve(p.Target, p.All);
            var applied = new JsonObject();
            var typesTouched = new HashSet<string>();
            var changed = new List<ElementDescriptor>();

            foreach (var row in targets)
            {
                var e = El(row);
                if (e == null) continue;
                bool any = false;
                foreach (var kv in p.Attributes)
                {
                    // Attribute keys from the request are mapped to Revit parameter names before
                    // lookup.
                    var name = CommandParams.RevitParameterName(kv.Key);
                    var prm = Lookup(e, name);
                    Element holder = e;

                    // A type parameter (most family defaults) is set on the type, which then
                    // changes every instance of that type; BRINOVIA says so rather than hiding it.
                    if (prm == null || prm.IsReadOnly)
                    {
                        var type = _doc.GetElement(e.GetTypeId());
                        var tp = Lookup(type, name);
                        if (tp != null && !tp.IsReadOnly) { prm = tp;
                            holder = type; }
                    }
                    if (prm == null)
                    {
                        // The suggestions list the five names closest to the request among the
                        // element's own parameters.
                        var candidates = new List<string>();
                        foreach (Parameter x in e.Parameters)
                        {
                            var nm = RevitUtil.Try(() => x.Definition.Name, "");
                            if (!string.IsNullOrEmpty(nm)) candidates.Add(nm);
                        }
                        _warnings.Add("\"" + row.Label + "\" has no parameter \"" + name + "\". Closest: " + string.Join(", ", Fuzzy.Rank(candidates, name, 5)));
                        continue;
                    }
                    if (prm.IsReadOnly)
                    {
                        _warnings.Add("\"" + name + "\" is read-only on \"" + row.Label + "\".");
                        continue;
                    }

                    if (holder != e)
                    {
                        // The key pairs type id and parameter name, so a type is written once per
                        // attribute even when many of its instances are targeted.
                        var tkey = holder.Id.Value + "|" + name;
                        // Later instances of an already-changed type count as changed without
                        // writing again.
                        if (typesTouched.Contains(tkey)) { any = true; continue; }
                        typesTouched.Add(tkey);
                        _warnings.Add("\"" + name + "\" is a type parameter: set on type \"" + holder.Name + "\", so every instance of that type changed.");
                    }

                    try
                    {
                        SetValue(prm, kv.Value);
                        // Holds the requested text per parameter name; when several elements take
                        // different paths, it records only that some element accepted it.
                        applied[name] = kv.Value;
                        any = true;
                    }
                    catch (Exception ex)
                    {
                        _warnings.Add("\"" + name + "\" on \"" + row.Label + "\": " + ex.Message + ".");
                    }
                }
                if (any) changed.Add(row);
            }

            if (applied.Count == 0)
                throw new CommandFailure("No parameter was set. " + string.Join(" ", _warnings.Take(3)));

            var label = "Set " + string.Join(", ", applied.Select(k => k.Key)) + " on " + Labels(changed);
            return CommandResult.Success(label, new JsonObject { ["attributes"] = applied, ["targets"] = J.Array(changed, r => r.Describe()) });
        }

        CommandResult ListComponents(ListComponentsParams p)
        {
            // Uses the cached rows, so the listing reflects the model when rows were first built
            // in this run.
            IEnumerable<ElementDescriptor> rows = Rows;
            var q = (p.Query ?? "").Trim().ToLowerInvariant();
            // A case-insensitive substring test over name, family, type, category, id, level and
            // room; "chair" matches a family called "Office Chair".
            if (q.Length > 0)
                rows = rows.Where(r => new[] { r.Name, r.Family, r.Type, r.FamilyType, r.Category, r.Id, r.Level, r.Room }
                    .Any(v => (v ?? "").ToLowerInvariant().Contains(q)));

            var matched = rows.ToList();
            // Bounds are added per listed row; a limit of zero lists nothing while still reporting
            // the total.
            var shown = matched.Take(p.Limit).Select(r => { var o = r.Describe(); o["bounds"] = r.Bounds(); return (JsonNode)o; }).ToList();

            var label = q.Length == 0 ? matched.Count.Plural("element") + " in the model"
                                       : matched.Count.Plural("element") + " matching \"" + p.Query + "\"";
            if (shown.Count < matched.Count) label += " (showing " + shown.Count + ")";

            var arr = new JsonArray();
            foreach (var n in shown) arr.Add(n);
            return CommandResult.Success(label, new JsonObject
            {
                ["components"] = arr,
                ["total"] = matched.Count,
                ["truncated"] = shown.Count < matched.Count,
                ["units"] = "inches"
            });
        }

        // ---------------------------------------------------------------- walls / floors / rooms

        ElementId FindType<T>(string name, ElementTypeGroup group, string key) where T : DB.ElementType
        {
            // A null name takes the document's default type for the group, then the first type of
            // the class; a named type matches its type name, then "Family: Type".
            var types = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().ToList();
            if (name == null)
            {
                var d = _doc.GetDefaultElementTypeId(group);
                if (d != null && d != ElementId.InvalidElementId) return d;
                // The key's underscores become spaces for the message, e.g. "wall_type" gives
                // "wall types".
                if (types.Count == 0) throw new CommandFailure("This model has no " + key.Replace('_', ' ') + "s.");
                return types[0].Id;
            }
            var t = types.FirstOrDefault(x => x.Name.CiEq(name)) ?? types.FirstOrDefault(x => ElementTypeName(x).CiEq(name));
            if (t != null) return t.Id;
            throw new CommandFailure(key.Replace('_', ' ') + " \"" + name + "\" not found in this model.", TargetResolver.Cands(key, Fuzzy.Rank(types.Select(x => x.Name), name)));
        }

        static double DefaultHeightFt(DB.Document doc, Level level)
        {
            // Uses the gap to the next level above: with levels at 0, 12 and 24 ft, walls on 0 are
            // 12 ft high. The top level has none above, so it gets 10 ft.
            var above = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => l.Elevation > level.Elevation + 1e-6).OrderBy(l => l.Elevation).FirstOrDefault();
            return above == null ? 10.0 : above.Elevation - level.Elevation;
        }

        CommandResult CreateWall(CreateWallParams p)
        {
            var level = RevitUtil.FindLevel(_doc, p.Level, ActiveView, _warnings);
            var typeId = FindType<WallType>(p.WallType, ElementTypeGroup.WallType, "wall_type");
            double z = level.Elevation;
            // Both ends sit at the level's elevation; the request's Z values are not used.
            var a = new XYZ(p.Start.XFt, p.Start.YFt, z);
            var b = new XYZ(p.End.XFt, p.End.YFt, z);
            // Revit rejects curves at or below its short-curve tolerance, so a zero or tiny length
            // fails here with a readable message.
            if (a.DistanceTo(b) <= _app.Application.ShortCurveTolerance)
                throw new CommandFailure("The wall is too short for Revit.");

            double heightFt = p.HeightIn != null ? Units.InchesToFeet(p.HeightIn.Value) : DefaultHeightFt(_doc, level);
            // The wall has no base offset and is non-structural, with no flip.
            var wall = Wall.Create(_doc, Line.CreateBound(a, b), typeId, level.Id, heightFt, 0, false, false);
            var typeName = _doc.GetElement(typeId)?.Name ?? "";
            double lenIn = Units.FeetToInches(a.DistanceTo(b));
            double heightIn = Units.FeetToInches(heightFt);
            return CommandResult.Success(
                "Created a " + typeName + " wall from " + p.Start + " to " + p.End + " on " + level.Name
                    + " (" + FmtIn(lenIn) + " long, " + FmtIn(heightIn) + " high)",
                new JsonObject
                {
                    ["pid"] = RevitUtil.Id(wall), ["unique_id"] = wall.UniqueId, ["level"] = level.Name,
                    ["wall_type"] = typeName, ["length_in"] = J.Num(lenIn, 2), ["height_in"] = J.Num(heightIn, 2), ["units"] = "inches"
                });
        }

        CommandResult CreateFloor(CreateFloorParams p)
        {
            var level = RevitUtil.FindLevel(_doc, p.Level, ActiveView, _warnings);
            var typeId = FindType<FloorType>(p.FloorType, ElementTypeGroup.FloorType, "floor_type");
            double z = level.Elevation;
            double tol = _app.Application.ShortCurveTolerance;
            var loop = new CurveLoop();
            // The modulo closes the loop back to the first point: four corners give four edges,
            // the last from corner 4 to corner 1. A repeated consecutive point makes a too-short
            // edge and fails.
            for (int i = 0; i < p.Points.Count; i++)
            {
                var s = p.Points[i];
                var e = p.Points[(i + 1) % p.Points.Count];
                var a = new XYZ(s.XFt, s.YFt, z);
                var b = new XYZ(e.XFt, e.YFt, z);
                if (a.DistanceTo(b) <= tol) throw new CommandFailure("Floor edge " + (i + 1) + " (" + s + " to " + e + ") is too short for Revit.");
                loop.Append(Line.CreateBound(a, b));
            }

            // A single outer loop, so the floor has no openings.
            var floor = Floor.Create(_doc, new List<CurveLoop> { loop }, typeId, level.Id);
            var typeName = _doc.GetElement(typeId)?.Name ?? "";
            // The absolute value ignores winding direction, and 144 converts square inches to
            // square feet: a 120 by 120 in square gives 14400 / 144 = 100 sq ft.
            double areaSqFt = Math.Abs(CommandParams.SignedArea(p.Points)) / 144.0;
            return CommandResult.Success(
                "Created a " + typeName + " floor on " + level.Name + " (" + p.Points.Count + " corners, " + Math.Round(areaSqFt, 1).ToString(CultureInfo.InvariantCulture) + " sq ft)",
                new JsonObject
                {
                    ["pid"] = RevitUtil.Id(floor), ["unique_id"] = floor.UniqueId, ["level"] = level.Name,
                    ["floor_type"] = typeName, ["corners"] = p.Points.Count, ["area_sqft"] = J.Num(areaSqFt, 2)
                });
        }

        CommandResult CreateRoom(CreateRoomParams p)
        {
            var level = RevitUtil.FindLevel(_doc, p.Level, ActiveView, _warnings);
            // The room is placed at a plan point on the level; Revit can create it even where no
            // boundary encloses the point.
            var room = _doc.Create.NewRoom(level, new UV(p.Point.XFt, p.Point.YFt));
            if (room == null) throw new CommandFailure("Revit did not create the room.");

            if (p.Name != null) room.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(p.Name);
            if (p.Number != null) room.Number = p.Number;
            // Regenerating makes Revit compute the area read next.
            _doc.Regenerate();

            double areaSqFt = RevitUtil.Try(() => room.Area, 0.0);
            // An area of zero, or one that cannot be read, means the point is not enclosed; the
            // room is kept and the user is warned.
            if (areaSqFt <= 0) _warnings.Add("The room is not inside an enclosed area yet (area 0). Add walls or room separation lines around " + p.Point + ".");
            // The label is number then name, trimmed so a missing part leaves no stray space.
            var label = (room.Number + " " + RevitUtil.Try(() => room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString(), "")).Trim();
            return CommandResult.Success(
                "Created room \"" + label + "\" on " + level.Name + " at " + p.Point + (areaSqFt > 0 ? " (" + Math.Round(areaSqFt, 1).ToString(CultureInfo.InvariantCulture) + " sq ft)" : ""),
                new JsonObject
                {
                    ["pid"] = RevitUtil.Id(room), ["unique_id"] = room.UniqueId,
                    ["name"] = RevitUtil.Try(() => room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString(), ""),
                    ["number"] = room.Number, ["level"] = level.Name, ["area_sqft"] = J.Num(areaSqFt, 2)
                });
        }

        // ---------------------------------------------------------------- projects

        /// <summary>
        /// Resolve a project template by name over Revit's template folders, by exact file name
        /// first, then by substring. Empty resolves to the application default
        /// (Application.DefaultProjectTemplate), or null when that file is missing.
        /// </summary>
        string FindTemplate(string template)
        {
            var app = _app.Application;
            // With no template named, only the application default is used, and a missing default
            // file gives null so the caller starts an empty project.
            if (string.IsNullOrWhiteSpace(template))
            {
                var fallback = RevitUtil.Try(() => app.DefaultProjectTemplate, "");
                return string.IsNullOrEmpty(fallback) || !File.Exists(fallback) ? null : fallback;
            }

            // Template files from the default template's folder and the common Autodesk templates folder.
            var dirs = new List<string>();
            var def = RevitUtil.Try(() => app.DefaultProjectTemplate, "");
            if (!string.IsNullOrEmpty(def)) dirs.Add(Path.GetDirectoryName(def));
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The common templates folder is built from the common application data folder and the
            // running Revit version.
            dirs.Add(Path.Combine(common ?? "", "Autodesk", "RVT " + BrinoviaAddin.RevitVersion, "Templates"));

            var candidates = new List<string>();
            foreach (var d in dirs.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each folder is searched recursively for at most 500 templates; a folder that
                // throws, e.g. on access denied, is skipped.
                try { candidates.AddRange(Directory.EnumerateFiles(d, "*.rte", SearchOption.AllDirectories).Take(500)); }
                catch (Exception) { }
            }
            var want = template.Trim();
            // A trailing ".rte" is dropped, so "Architectural.rte" and "Architectural" search the
            // same.
            if (want.EndsWith(".rte", StringComparison.OrdinalIgnoreCase)) want = want.Substring(0, want.Length - 4);
            // An exact name wins over a substring; "Architectural" finds "Architectural
            // Template.rte" by substring when no file is named exactly that.
            var match = candidates.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).CiEq(want))
                     ?? candidates.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;

            throw new CommandFailure("Template \"" + template + "\" not found in Revit's template folders.",
                TargetResolver.Cands("template", Fuzzy.Rank(candidates.Select(Path.GetFileNameWithoutExtension), want)));
        }

        CommandResult NewModel(NewModelParams p, ClaimedCommand cmd)
        {
            var app = _app.Application;

            // Resolve the template by name; null when there is no usable default.
            var template = FindTemplate(p.Template);

            // New models go to a folder under the user's Documents, created when missing.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BRINOVIA");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, p.Name + ".rvt");
            // An existing file is refused, both here and by the save options, so no model is ever
            // overwritten.
            if (File.Exists(path))
                throw new CommandFailure("A model named \"" + p.Name + ".rvt\" already exists in " + folder + ". Choose another name or open that one.");

            Autodesk.Revit.DB.Document doc;
            using (BrinoviaAddin.Sync.SuppressAutoSync())    // no auto-sync while the new model is being created
            {
                if (template != null) doc = app.NewProjectDocument(template);
                else
                {
                    _warnings.Add("No default project template is set in Revit; started from an empty imperial project.");
                    // No usable template means an empty project in imperial units.
                    doc = app.NewProjectDocument(UnitSystem.Imperial);
                }
                if (doc == null) throw new CommandFailure("Revit did not create the new model.");

                // Link before the first save, so the saved model carries the project link.
                if (!string.IsNullOrEmpty(cmd.ProjectUuid))
                    BRINOVIA.Revit.Infra.ProjectLink.Write(doc, cmd.ProjectUuid, _prep.ProjectTitle);
                else
                    _warnings.Add("No BRINOVIA project came with the command, so the new model is not linked yet (BRINOVIA tab > Choose project).");

                // The document is saved before opening, because OpenAndActivateDocument works from
                // a path.
                doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = false });
                var ui = _app.OpenAndActivateDocument(path);
                _uidoc = ui;
                // The fields now point at the new model, so the screenshot and snapshot refresh
                // use it; the created document is the fallback when no UI document comes back.
                _doc = ui?.Document ?? doc;
                _screenshotView = RevitUtil.Try(() => ui.ActiveView, null);
            }
            // Runs after the using block, so auto-sync is no longer suppressed while the snapshot
            // is refreshed.
            BrinoviaAddin.RefreshSnapshot(_doc);

            var label = "Created the Revit model \"" + p.Name + "\" (" + path + ")" +
                        (string.IsNullOrEmpty(cmd.ProjectUuid) ? "" : " and linked it to the BRINOVIA project");
            return CommandResult.Success(label, new JsonObject
            {
                ["name"] = p.Name, ["path"] = path, ["template"] = template == null ? null : Path.GetFileName(template), ["project_uuid"] = string.IsNullOrEmpty(cmd.ProjectUuid) ? null : cmd.ProjectUuid
            });
        }

        // ---------------------------------------------------------------- helpers

        static readonly Dictionary<string, BuiltInParameter> KnownParams = new Dictionary<string, BuiltInParameter>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mark", BuiltInParameter.ALL_MODEL_MARK }, { "Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS },
            { "Cost", BuiltInParameter.ALL_MODEL_COST }, { "Manufacturer", BuiltInParameter.ALL_MODEL_MANUFACTURER },
            { "Model", BuiltInParameter.ALL_MODEL_MODEL }, { "URL", BuiltInParameter.ALL_MODEL_URL },
            { "Description", BuiltInParameter.ALL_MODEL_DESCRIPTION }, { "Type Comments", BuiltInParameter.ALL_MODEL_TYPE_COMMENTS },
            { "Keynote", BuiltInParameter.KEYNOTE_PARAM }, { "Assembly Code", BuiltInParameter.UNIFORMAT_CODE }
        };

        /// <summary>
        /// Formats as "Family: Type"; a family name that cannot be read leaves ": Type".
        /// </summary>
        static string FamilyTypeName(FamilySymbol s) => RevitUtil.Try(() => s.FamilyName, "") + ": " + s.Name;
        static string ElementTypeName<T>(T t) where T : DB.ElementType => RevitUtil.Try(() => t.FamilyName, "") + ": " + t.Name;
    }
}
