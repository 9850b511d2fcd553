namespace BRINOVIA.Revit.Core.Render
{
    /// <summary>A captured view: the prompt image, the render source image and its size.</summary>
    public class RenderCapture
    {
        /// <summary>
        /// Sent to the prompt step as "image/jpeg".
        /// </summary>
        public string JpegPath;
        /// <summary>
        /// The file that is uploaded for image-to-image rendering.
        /// </summary>
        public string PngPath;
        public int Width;
        public int Height;
        public string? ViewName;
    }
}
