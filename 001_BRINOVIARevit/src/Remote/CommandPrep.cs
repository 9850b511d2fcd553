using Autodesk.Revit.DB;

namespace BRINOVIA.Revit.Remote
{
    /// <summary>
    /// Data carried by the add-in's per-command preparation for remote commands.
    /// </summary>
    public class CommandPrep
    {
        /// <summary>A family file path carried on outside-Revit responses.</summary>
        public string FamilyPath;

        /// <summary>The current document's project name.</summary>
        public string ProjectTitle = "";
    }
}
