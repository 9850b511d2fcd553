using System.Collections.Generic;
using JO = System.Text.Json.Nodes.JsonObject;

namespace BRINOVIA.Revit.Core.Control
{
    public class SetAttributesParams
    {
        public JO Target;
        public bool All;
        /// Parameter name (as sent) and its value as text; "" clears.
        public List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
    }

    /// A floor outlined by its corners, inches with Z up like every other point here.
    public class CreateFloorParams
    {
        public List<Pt> Points = new List<Pt>();
        /// Level name to host on; null or "" is the first level.
        public string Level;
        /// Floor type name; null is the document's default floor type.
        public string FloorType;
    }
}
