namespace BRINOVIA.Revit.Core.Render
{
    /// <summary>
    /// The declaration order fixes the values, from 0 for Idle to 6 for Cancelled.
    /// </summary>
    public enum RenderState { Idle, Prompting, Submitting, Rendering, Done, Failed, Cancelled }
}
