/*
 * Exports a Revit document into one folder as a sync bundle and returns an ExportBundle that lists
 * the written files and the warnings raised along the way. Export runs the stages in a fixed order
 * through Step, which turns any exception into a warning, so a failing stage does not stop the
 * later ones. Every stage writes into the same bundle's Files and Warnings lists. Collect's result
 * and all accumulated warnings go to SidecarBuilder last, so sidecar.json is written even when
 * earlier stages failed. Views, materials, components, DWG plans and sheets are capped by fixed
 * limits or by ExportOptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BRINOVIA.Revit.Core.Gltf;
using BRINOVIA.Revit.Core.Sidecar;
using BRINOVIA.Revit.Core.Sync;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Export;

/// <summary>
/// Writes the sync bundle: model.glb (Custom Exporter over the 3D view), view images,
/// floor-plan DWGs, the Sheets PDF and sidecar.json.
/// </summary>
public static class Exporter
{
    /// <summary>
    /// Runs collect, glb, views, optional DWG and optional PDF in that order, then writes
    /// sidecar.json outside any Step, so an error while building or writing the sidecar propagates
    /// to the caller.
    /// </summary>
    public static ExportBundle Export(Document doc, string dir, ExportOptions opts, Action<string>? log)
    {
        // A no-op logger lets Step and the final summary call log without null checks.
        log ??= _ => { };
        var sw = Stopwatch.StartNew();
        Directory.CreateDirectory(dir);

        var bundle = new ExportBundle
        {
            Dir = dir,
            ModelName = BrinoviaAddin.ModelName(doc),
            PathHash = BrinoviaAddin.PathHash(doc),
            RevitVersion = BrinoviaAddin.RevitVersion,
            Units = RevitUtil.UnitsLabel(doc),
        };

        SidecarInput? input = null;
        // input is assigned inside the lambda, so if Collect throws it stays null and only a
        // warning records the failure.
        Step(bundle, log, "Reading rooms, levels, views and components", () => input = Collect(doc, bundle.Warnings));
        Step(bundle, log, "Exporting the 3D model (model.glb)", () => ExportGlb(doc, dir, bundle));
        Step(bundle, log, "Exporting views", () => ExportViews(doc, dir, opts, bundle, log));
        if (opts.IncludeDwg)
            Step(bundle, log, "Exporting floor plans (DWG)", () => ExportDwgs(doc, dir, opts, bundle));
        if (opts.IncludePdf)
            Step(bundle, log, "Exporting sheets (PDF)", () => ExportPdf(doc, dir, opts, bundle));

        // Fallback so the sidecar is still built, carrying only the Revit version and timestamp,
        // when collection failed.
        input ??= new SidecarInput { RevitVersion = BrinoviaAddin.RevitVersion };
        input.ExportedAt = DateTime.UtcNow;
        // Built after all other stages so the warnings they added are passed to the sidecar.
        bundle.Sidecar = SidecarBuilder.Build(input, bundle.Warnings);
        var jsonPath = Path.Combine(dir, "sidecar.json");
        File.WriteAllText(jsonPath, J.Serialize(bundle.Sidecar, true));
        bundle.Files.Add(new SyncFile { Role = "sidecar_json", Path = jsonPath, FileName = "sidecar.json" });

        bundle.ExportMs = sw.ElapsedMilliseconds;
        // Elapsed time is shown in seconds to one decimal, e.g. 2345 ms gives 2.3 s.
        log($"Export finished: {bundle.Files.Count} file(s) in {Math.Round(sw.ElapsedMilliseconds / 1000.0, 1)} s.");
        return bundle;
    }

    /// <summary>
    /// Logs the stage name with a trailing "...", runs it, and on any exception writes the full
    /// error to the add-in log and adds a short "&lt;what&gt; failed: &lt;message&gt;" warning to
    /// the bundle.
    /// </summary>
    private static void Step(ExportBundle bundle, Action<string> log, string what, Action a)
    {
        log(what + "...");
        try { a(); }
        catch (Exception ex)
        {
            BrinoviaAddin.Log?.Error($"Sync step \"{what}\" failed", ex);
            bundle.Warnings.Add($"{what} failed: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------- the document

    private static readonly (string Name, BuiltInParameter P)[] StandardParams =
    [
        ("Manufacturer", BuiltInParameter.ALL_MODEL_MANUFACTURER),
        ("Model", BuiltInParameter.ALL_MODEL_MODEL),
        ("Cost", BuiltInParameter.ALL_MODEL_COST),
        ("Description", BuiltInParameter.ALL_MODEL_DESCRIPTION),
        ("Mark", BuiltInParameter.ALL_MODEL_MARK),
        ("URL", BuiltInParameter.ALL_MODEL_URL),
        ("Type Comments", BuiltInParameter.ALL_MODEL_TYPE_COMMENTS),
        ("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS),
        ("Assembly Code", BuiltInParameter.UNIFORMAT_CODE),
        ("Keynote", BuiltInParameter.KEYNOTE_PARAM),
    ];

    /// <summary>The portable sidecar view of the model: rooms, levels, views, sheets, components.</summary>
    public static SidecarInput Collect(Document doc, List<string> warnings)
    {
        var input = new SidecarInput { RevitVersion = BrinoviaAddin.RevitVersion };

        var pi = RevitUtil.Try(() => doc.ProjectInformation, null);
        input.Model = new ModelDto
        {
            Title = RevitUtil.Try(() => doc.Title, "") ?? "",
            Path = RevitUtil.Try(() => doc.PathName, "") ?? "",
            Units = RevitUtil.UnitsLabel(doc),
            ProjectName = RevitUtil.BipText(pi, BuiltInParameter.PROJECT_NAME),
            ProjectNumber = RevitUtil.BipText(pi, BuiltInParameter.PROJECT_NUMBER),
            Client = RevitUtil.BipText(pi, BuiltInParameter.CLIENT_NAME),
            Address = RevitUtil.BipText(pi, BuiltInParameter.PROJECT_ADDRESS),
        };

        foreach (var level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
        {
            input.Levels.Add(new LevelDto
            {
                Id = RevitUtil.Id(level),
                Name = level.Name,
                ElevationFt = RevitUtil.Try(() => level.Elevation, 0.0),
            });
        }

        foreach (var e in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_Rooms)
                     .WhereElementIsNotElementType())
        {
            // Skips elements that are not Room instances or have no location.
            if (e is not Room r || r.Location == null) continue;
            var area = RevitUtil.Try(() => r.Area, 0.0);
            if (area <= 0) continue; // unplaced room
            input.Rooms.Add(new RoomDto
            {
                Id = RevitUtil.Id(r),
                Name = RevitUtil.RoomName(r).Trim(),
                Number = RevitUtil.Try(() => r.Number ?? "", "") ?? "",
                Level = RevitUtil.Try(() => r.Level?.Name ?? "", "") ?? "",
                AreaSqft = area,
                PerimeterFt = RevitUtil.Try(() => r.Perimeter, 0.0),
            });
        }

        // Views, sheets and materials (cheap, generous limits).
        foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
        {
            // Templates and sheets are excluded here; sheets are collected separately below.
            if (v.IsTemplate || v is ViewSheet) continue;
            if (v.ViewType is ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Undefined
                or ViewType.Internal)
                continue;
            // Stops at 1000 views without adding a warning, unlike the component cap below.
            if (input.Views.Count >= 1000) break;
            input.Views.Add(new ViewDto { Id = RevitUtil.Id(v), Name = v.Name, Type = v.ViewType.ToString(), Is3D = v is View3D });
        }

        foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
        {
            // Placeholder sheets are skipped; if reading the flag throws, Try returns false and
            // the sheet is kept.
            if (RevitUtil.Try(() => s.IsPlaceholder, false)) continue;
            input.Sheets.Add(new SheetDto { Id = RevitUtil.Id(s), Number = s.SheetNumber ?? "", Name = s.Name ?? "" });
        }

        foreach (var m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
        {
            // Materials stop at 2000 without a warning.
            if (input.Materials.Count >= 2000) break;
            // A null or invalid color leaves ColorHex empty instead of throwing.
            var c = RevitUtil.Try(() => m.Color, (Color?)null);
            input.Materials.Add(new MaterialDto
            {
                Id = RevitUtil.Id(m),
                Name = m.Name ?? "",
                ColorHex = c is { IsValid: true } ? Text.HexColor(c.Red, c.Green, c.Blue) : "",
                Class = RevitUtil.Try(() => m.MaterialClass, "") ?? "",
            });
        }

        // Placed components with their IFC-relevant attributes.
        var compFilter = new ElementMulticategoryFilter(RevitUtil.ComponentCategories.ToList());
        // Counts every top-level instance, including those past the cap, which is why the loop
        // uses continue rather than break; with a cap of 3000 and 5000 instances, the sidecar
        // lists 3000 and the warning reports 5000.
        int componentTotal = 0;
        foreach (var e in new FilteredElementCollector(doc)
                     .WherePasses(compFilter)
                     .OfClass(typeof(FamilyInstance))
                     .WhereElementIsNotElementType())
        {
            if (e is not FamilyInstance fi) continue;
            if (fi.SuperComponent != null) continue; // nested joinery etc.
            componentTotal++;
            if (input.Components.Count >= SidecarBuilder.MaxComponents) continue;
            input.Components.Add(Component(doc, fi));
        }
        if (componentTotal > SidecarBuilder.MaxComponents)
            warnings.Add($"Model has {componentTotal} components; the sidecar lists the first {SidecarBuilder.MaxComponents}");

        return input;
    }

    /// <summary>
    /// Builds one component record: identity, category, family, type, mark, level and room, an
    /// optional location in feet, then attributes.
    /// </summary>
    private static ComponentDto Component(Document doc, FamilyInstance fi)
    {
        var c = new ComponentDto
        {
            Id = RevitUtil.Id(fi),
            UniqueId = RevitUtil.Try(() => fi.UniqueId, "") ?? "",
            Category = RevitUtil.Try(() => fi.Category?.Name, "") ?? "",
            Family = RevitUtil.FamilyName(doc, fi) ?? "",
            Type = RevitUtil.TypeName(doc, fi) ?? "",
            Name = RevitUtil.BipText(fi, BuiltInParameter.ALL_MODEL_MARK),
            Level = RevitUtil.LevelName(doc, fi),
            Room = RevitUtil.RoomName(fi),
        };

        var loc = RevitUtil.LocationFt(fi);
        // LocationFt is left unset when the instance has no usable location.
        if (loc != null) c.LocationFt = [loc.X, loc.Y, loc.Z];

        // Adds one attribute per StandardParams entry in a fixed order, so each component starts
        // with the same ten attribute names.
        foreach (var (pname, bip) in StandardParams)
            c.Attributes.Add(new(pname, RevitUtil.BipTextOrType(doc, fi, bip)));

        // Every filled text instance parameter is an attribute the agent can read.
        try
        {
            // The loop does not exclude names already added, so a text parameter such as one of
            // the standard ones can appear twice; the outer catch keeps attributes gathered before
            // a failure and drops the rest.
            foreach (Parameter p in fi.Parameters)
            {
                if (p == null || p.StorageType != StorageType.String || !p.HasValue) continue;
                var name = RevitUtil.Try(() => p.Definition?.Name, "");
                if (string.IsNullOrWhiteSpace(name)) continue;
                var val = RevitUtil.Try(() => p.AsString(), "");
                if (string.IsNullOrWhiteSpace(val)) continue;
                c.Attributes.Add(new(name, val));
            }
        }
        catch (Exception) { /* attributes are best-effort */ }

        return c;
    }

    // -------------------------------------------------------------------- model.glb

    private static void ExportGlb(Document doc, string dir, ExportBundle b)
    {
        // Without a default 3D view the glb stage ends early with a warning and adds no file.
        var v3d = RevitUtil.Default3DView(doc);
        if (v3d == null)
        {
            b.Warnings.Add("No 3D view in this model, so no 3D model was sent. Open the default 3D view once (View > 3D View) and sync again.");
            return;
        }

        var writer = new GltfWriter { SceneName = doc.Title };
        var ctx = new GltfExportContext(doc, writer, null);
        new CustomExporter(doc, ctx)
        {
            // Only element geometry is wanted, so standalone geometric objects are not sent to the
            // context, and element errors do not stop the export.
            IncludeGeometricObjects = false,
            ShouldStopOnError = false,
        }.Export(v3d);

        // A truncated model is still saved; only an empty one is skipped.
        if (writer.Truncated)
            b.Warnings.Add($"The 3D model is very large; model.glb was cut at {writer.TriangleCount} triangles.");
        // Empty geometry adds a warning and no model.glb entry.
        if (writer.IsEmpty)
        {
            b.Warnings.Add($"The 3D view \"{v3d.Name}\" has no visible geometry; model.glb skipped.");
            return;
        }

        var path = Path.Combine(dir, "model.glb");
        writer.Save(path);
        b.Files.Add(new SyncFile { Role = "model_glb", Path = path, FileName = "model.glb", SceneName = v3d.Name });
    }

    // -------------------------------------------------------------------- views

    /// <summary>The syncable views, sorted and capped: plain 3D views, then floor plans (never sheets or templates).</summary>
    public static List<View> SyncViews(Document doc, int max) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => (v is View3D || v.ViewType == ViewType.FloorPlan) && RevitUtil.IsImageable(v))
            .OrderBy(v => v is View3D ? 0 : 1)
            .ThenBy(v => v.Name.StartsWith("{3D") ? 0 : 1)
            .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();

    /// <summary>
    /// Writes one PNG per view from SyncViews, naming each file view_&lt;slug&gt;.png.
    /// </summary>
    private static void ExportViews(Document doc, string dir, ExportOptions opts, ExportBundle b, Action<string> log)
    {
        // One slug set is shared across all views so UniqueSlug can keep file names distinct when
        // view names slugify alike.
        var slugs = new HashSet<string>();
        var all = SyncViews(doc, opts.MaxViews);
        // Uses the same filter as SyncViews, so the warning compares the uncapped count with the
        // capped list; both filters must change together.
        var total = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Count(v => (v is View3D || v.ViewType == ViewType.FloorPlan) && RevitUtil.IsImageable(v));
        if (total > all.Count)
            b.Warnings.Add($"Model has {total} 3D views and floor plans; sent the first {all.Count}.");

        foreach (var v in all)
        {
            var slug = Text.UniqueSlug(Text.Slugify(v.Name, "view"), slugs);
            var fileName = $"view_{slug}.png";
            try
            {
                // Each view has its own try, so one failed capture becomes a warning and the
                // remaining views still export.
                ViewCapture.Export(doc, v, opts.ViewWidth, Path.Combine(dir, fileName));
                b.Files.Add(new SyncFile { Role = "scene_png", Path = Path.Combine(dir, fileName), FileName = fileName, SceneName = v.Name });
            }
            catch (Exception ex)
            {
                BrinoviaAddin.Log?.Warn($"View image \"{v.Name}\" failed: {ex.Message}");
                b.Warnings.Add($"View \"{v.Name}\" could not be exported ({ex.Message})");
            }
        }
    }

    // -------------------------------------------------------------------- DWG floor plans

    private static void ExportDwgs(Document doc, string dir, ExportOptions opts, ExportBundle b)
    {
        // Floor plans sorted only by name, unlike SyncViews, and capped by MaxDwgPlans without a
        // warning.
        var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => (v.ViewType == ViewType.FloorPlan) && RevitUtil.IsImageable(v))
            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .Take(opts.MaxDwgPlans)
            .ToList();

        // A separate slug set; plan file names carry the "plan_" prefix.
        var slugs = new HashSet<string>();
        foreach (var p in plans)
        {
            var slug = Text.UniqueSlug(Text.Slugify(p.Name, "plan"), slugs);
            var fileStem = "plan_" + slug;
            try
            {
                // MergedViews puts the plan into a single DWG file rather than separate files for
                // linked views.
                var dwgOptions = new DWGExportOptions { MergedViews = true };
                var ok = doc.Export(dir, fileStem, [p.Id], dwgOptions);
                // The file is expected at <dir>/<stem>.dwg; any other name the export produces is
                // treated as a failure.
                var produced = Path.Combine(dir, fileStem + ".dwg");
                // Both the return value and the file on disk must agree before the DWG is listed.
                if (!ok || !File.Exists(produced))
                {
                    b.Warnings.Add($"Plan \"{p.Name}\" did not export to DWG.");
                    continue;
                }
                b.Files.Add(new SyncFile { Role = "model_dwg", Path = produced, FileName = fileStem + ".dwg", SceneName = p.Name });
            }
            catch (Exception ex)
            {
                b.Warnings.Add($"Plan \"{p.Name}\" DWG failed ({ex.Message})");
            }
        }
    }

    // -------------------------------------------------------------------- sheets PDF

    private static void ExportPdf(Document doc, string dir, ExportOptions opts, ExportBundle b)
    {
        // Keeps non-placeholder sheets that can be printed, ordered by sheet number ignoring case.
        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder && RevitUtil.Try(() => s.CanBePrinted, false))
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // No printable sheets means no PDF and no warning.
        if (sheets.Count == 0) return;
        // With 60 sheets and MaxSheets 50, a warning is added and the first 50 by number are
        // exported.
        if (sheets.Count > opts.MaxSheets)
        {
            b.Warnings.Add($"Model has {sheets.Count} sheets; sheets.pdf has the first {opts.MaxSheets}.");
            sheets = sheets.Take(opts.MaxSheets).ToList();
        }

        // Combined PDF named "sheets". If the export names the file differently, the first
        // PDF found in the folder is renamed to sheets.pdf.
        var pdfOptions = new PDFExportOptions
        {
            Combine = true,
            FileName = "sheets",
        };
        // Exports all selected sheets into one combined PDF.
        var ok = doc.Export(dir, sheets.Select(s => s.Id).ToList(), pdfOptions);

        var expected = Path.Combine(dir, "sheets.pdf");
        if (!File.Exists(expected))
        {
            // Takes whichever PDF Directory.GetFiles returns first in the folder and moves it to
            // sheets.pdf.
            var any = Directory.GetFiles(dir, "*.pdf").FirstOrDefault();
            if (any != null) File.Move(any, expected);
        }
        // A false return is still reported as a failure even when a PDF was found or renamed.
        if (!ok || !File.Exists(expected))
        {
            b.Warnings.Add("Sheets did not export to PDF.");
            return;
        }
        // Registers the combined PDF with the role layout_pdf and document name Sheets.
        b.Files.Add(new SyncFile { Role = "layout_pdf", Path = expected, FileName = "sheets.pdf", DocumentName = "Sheets" });
    }
}
