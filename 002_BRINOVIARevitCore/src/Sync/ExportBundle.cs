using System.Collections.Generic;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Auth;

namespace BRINOVIA.Revit.Core.Sync
{
    /// <summary>The files one export wrote into its folder, ready to upload.</summary>
    public class ExportBundle
    {
        public string Dir = "", ModelName = "", PathHash = "", RevitVersion = "", Units = "";
        public List<SyncFile> Files = new List<SyncFile>();
        public List<string> Warnings = new List<string>();
        public JsonObject Sidecar;
        public long ExportMs;
    }

    public class SyncFile
    {
        /// model_glb, scene_png, model_dwg, layout_pdf or sidecar_json.
        public string Role = "", Path = "", FileName = "";
        /// <summary>
        /// Null by default, unlike Role, Path and FileName.
        /// </summary>
        public string SceneName, DocumentName;
    }

    public class ExportOptions
    {
        public bool IncludeDwg = true, IncludePdf = true;
        /// <summary>
        /// From copies only IncludeDwg and IncludePdf from the settings; these limits keep their
        /// defaults.
        /// </summary>
        public int MaxViews = 12, ViewWidth = 1600, MaxDwgPlans = 20, MaxSheets = 100;

        public static ExportOptions From(BrinoviaSettings s) =>
            new ExportOptions { IncludeDwg = s.IncludeDwg, IncludePdf = s.IncludePdf };
    }

    /// <summary>What a finished sync reports.</summary>
    public class SyncOutcome
    {
        public string SyncUuid = "";
        public int Files;
        public long Bytes;
        public List<string> Warnings = new List<string>();
    }
}
