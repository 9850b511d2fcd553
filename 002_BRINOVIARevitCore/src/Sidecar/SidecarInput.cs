using System;
using System.Collections.Generic;

namespace BRINOVIA.Revit.Core.Sidecar
{
    /// <summary>What the host read from its model for the sidecar; lengths in feet, as the host has them.</summary>
    public class SidecarInput
    {
        public string RevitVersion = "";
        public DateTime? ExportedAt;
        /// <summary>
        /// Model has no default and stays null unless the host sets it; every list starts empty.
        /// </summary>
        public ModelDto Model;
        public List<LevelDto> Levels = new List<LevelDto>();
        public List<RoomDto> Rooms = new List<RoomDto>();
        public List<ViewDto> Views = new List<ViewDto>();
        public List<SheetDto> Sheets = new List<SheetDto>();
        public List<MaterialDto> Materials = new List<MaterialDto>();
        public List<ComponentDto> Components = new List<ComponentDto>();
    }

    public class ModelDto
    {
        /// <summary>
        /// These default to null, unlike the other DTOs, whose strings start as "".
        /// </summary>
        public string Title, Path, Units, ProjectName, ProjectNumber, Client, Address;
    }

    public class LevelDto
    {
        public string Id = "", Name = "";
        public double ElevationFt;
    }

    public class RoomDto
    {
        public string Id = "", Name = "", Number = "", Level = "";
        /// <summary>
        /// Square feet and feet, as the host gives them, with no conversion here.
        /// </summary>
        public double AreaSqft, PerimeterFt;
    }

    public class ViewDto
    {
        public string Id = "", Name = "", Type = "";
        public bool Is3D;
    }

    public class SheetDto
    {
        public string Id = "", Number = "", Name = "";
    }

    public class MaterialDto
    {
        public string Id = "", Name = "", ColorHex = "", Class = "";
    }

    public class ComponentDto
    {
        public string Id = "", UniqueId = "", Category = "", Family = "", Type = "", Name = "", Level = "", Room = "";
        /// <summary>
        /// Null unless set; its length is not checked here.
        /// </summary>
        public double[] LocationFt;
        /// <summary>
        /// A list of pairs rather than a dictionary, so duplicate keys and their order are kept.
        /// </summary>
        public List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
    }
}
