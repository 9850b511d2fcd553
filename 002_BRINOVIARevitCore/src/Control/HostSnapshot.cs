namespace BRINOVIA.Revit.Core.Control
{

    /// <summary>What the loop learns from the host at each tick. RevitVersion is ""
    /// when unknown.</summary>
    public class HostSnapshot
    {
        /// <summary>
        /// ModelName and ModelPathHash are sent only when HasModel is true.
        /// </summary>
        public bool HasModel;
        public string ModelName = "";
        public string ModelPathHash = "";
        /// <summary>
        /// An empty ProjectUuid is sent as JSON null, not "".
        /// </summary>
        public string ProjectUuid = "";
        public string RevitVersion = "";
    }
}
