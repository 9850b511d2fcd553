/*
 * Plain data set by RenderJob when a render completes. DurationS is in seconds, rounded to one
 * decimal.
 */
namespace BRINOVIA.Revit.Core.Render
{
    /// <summary>The outcome of a finished render.</summary>
    public class RenderResult
    {
        public double DurationS;
        public string Url = "";
        public string AssetUuid = "";
        public string RequestUuid = "";
        public string Prompt = "";
        public string OpenUrl = "";
    }
}
