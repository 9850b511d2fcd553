/*
 * Builds a JSON description of a Revit model from a SidecarInput. It holds a schema tag, generator
 * and host, an optional export time, model and project info, arrays of levels, rooms, views,
 * sheets, materials and components, and a block of counts. Lengths in feet are converted to
 * inches. Levels are sorted by elevation, and the other arrays keep input order. Components are
 * capped, with a note added to the optional warnings list. Each component's attributes are
 * filtered, ordered, trimmed and capped before output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Sidecar
{
    /// <summary>
    /// Builds the <c>brinovia-revit/1</c> sidecar: model info, levels, rooms, views, sheets,
    /// materials, components and counts. All dimensions are inches at the boundary (project rule).
    /// </summary>
    public static class SidecarBuilder
    {
        /// <summary>
        /// Caps on the listed components, on the characters of one attribute value and on the
        /// attributes per component.
        /// </summary>
        public const int MaxComponents = 5000;
        public const int MaxAttributeValue = 1000;
        public const int MaxAttributesPerComponent = 60;

        /// <summary>
        /// Schedule fields the manifest should carry explicitly, in sheet order.
        /// </summary>
        public static readonly string[] StandardAttributes = new[]
        {
            "Manufacturer", "Model", "Cost", "Description", "Mark",
            "URL", "Type Comments", "Comments", "Assembly Code", "Keynote",
        };

        /// <summary>
        /// Component categories worth listing in the manifest; structural/annotation noise is
        /// skipped.
        /// </summary>
        public static readonly string[] ComponentCategories = new[]
        {
            "Furniture", "Furniture Systems", "Casework", "Lighting Fixtures", "Lighting Devices",
            "Plumbing Fixtures", "Specialty Equipment", "Electrical Fixtures", "Generic Models",
            "Doors", "Windows",
        };

        /// <summary>The full <c>brinovia-revit/1</c> document.</summary>
        public static JsonObject Build(SidecarInput input, List<string>? warnings = null)
        {
            JsonObject root = new JsonObject
            {
                ["schema"] = "brinovia-revit/1",
                ["generator"] = new JsonObject { ["name"] = "brinovia-revit", ["version"] = "0.1.0" },
                ["host"] = "revit",
                ["revit_version"] = input.RevitVersion ?? "",
            };
            // Left out when ExportedAt is null. The value is converted to UTC and written with a
            // literal Z, for example 2:30 pm UTC becomes "...T14:30:00Z".
            if (input.ExportedAt is { } t)
                root["exported_at"] = t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            // A null Model is replaced by an empty ModelDto, so the model block is always present.
            ModelDto m = input.Model ?? new ModelDto();
            root["model"] = new JsonObject
            {
                ["title"] = m.Title,
                ["path"] = m.Path,
                ["units"] = m.Units,
                ["project_info"] = new JsonObject
                {
                    ["name"] = m.ProjectName,
                    ["number"] = m.ProjectNumber,
                    ["client"] = m.Client,
                    ["address"] = m.Address,
                },
            };

            // Sorted ascending by elevation in feet before conversion. For example, 10.5 ft
            // becomes an elevation_in of 126.
            root["levels"] = J.Array(input.Levels.OrderBy(l => l.ElevationFt), l => new JsonObject
            {
                ["id"] = l.Id,
                ["name"] = l.Name,
                // project rule: every dimension is inches at the boundary
                ["elevation_in"] = J.Num(Units.FeetToInches(l.ElevationFt), 3),
            });

            // Area stays in square feet, while the perimeter is converted to inches.
            root["rooms"] = J.Array(input.Rooms, r => new JsonObject
            {
                ["id"] = r.Id,
                ["name"] = r.Name,
                ["number"] = r.Number,
                ["level"] = r.Level,
                ["area_sqft"] = J.Num(r.AreaSqft, 2),
                ["perimeter_in"] = J.Num(Units.FeetToInches(r.PerimeterFt), 2),
            });

            root["views"] = J.Array(input.Views, v => new JsonObject
            {
                ["id"] = v.Id,
                ["name"] = v.Name,
                ["type"] = v.Type,
                ["is_3d"] = v.Is3D,
            });

            root["sheets"] = J.Array(input.Sheets, s => new JsonObject
            {
                ["id"] = s.Id,
                ["number"] = s.Number,
                ["name"] = s.Name,
            });

            root["materials"] = J.Array(input.Materials, x => new JsonObject
            {
                ["id"] = x.Id,
                ["name"] = x.Name,
                ["color_hex"] = x.ColorHex,
                ["class"] = x.Class,
            });

            // Above 5000 components, a warning is added (only when a list was passed) and the
            // first 5000 are kept in input order.
            List<ComponentDto> comps = input.Components;
            if (comps.Count > MaxComponents)
            {
                warnings?.Add("Model has " + comps.Count + " components; the sidecar lists the first " + MaxComponents);
                comps = comps.Take(MaxComponents).ToList();
            }
            root["components"] = J.Array(comps, Component);

            // Counts use the full input lists. So after truncation the components count (e.g.
            // 6200) can exceed the 5000 listed.
            root["counts"] = new JsonObject
            {
                ["levels"] = input.Levels.Count,
                ["rooms"] = input.Rooms.Count,
                ["views"] = input.Views.Count,
                ["sheets"] = input.Sheets.Count,
                ["materials"] = input.Materials.Count,
                ["components"] = input.Components.Count,
            };
            return root;
        }

        private static JsonObject Component(ComponentDto c)
        {
            JsonNode? loc = null;
            // Location is written only when at least three coordinates exist. Entries past the
            // third are ignored, and a shorter or null array gives a null location.
            if (c.LocationFt is { Length: >= 3 })
            {
                loc = new JsonObject
                {
                    ["x"] = J.Num(Units.FeetToInches(c.LocationFt[0]), 3),
                    ["y"] = J.Num(Units.FeetToInches(c.LocationFt[1]), 3),
                    ["z"] = J.Num(Units.FeetToInches(c.LocationFt[2]), 3),
                };
            }

            JsonObject attrs = new JsonObject();
            // Entries with a blank key or value are dropped. Standard attributes come first in the
            // order of StandardAttributes, and the rest follow in input order because OrderBy is
            // stable. For example, Width, Comments, Manufacturer comes out as Manufacturer,
            // Comments, Width.
            foreach (KeyValuePair<string, string> kv in c.Attributes
                         .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                         .OrderBy(kv => { int i = Array.IndexOf(StandardAttributes, kv.Key); return i >= 0 ? i : int.MaxValue; }))
            {
                // Stops at 60 entries. If a key repeats, the first one in the sorted order wins.
                // Values are trimmed before being cut to 1000 characters.
                if (attrs.Count >= MaxAttributesPerComponent) break;
                if (!attrs.ContainsKey(kv.Key))
                    attrs[kv.Key] = Text.Truncate(kv.Value.Trim(), MaxAttributeValue);
            }

            // Each component is written with count 1.
            return new JsonObject
            {
                ["id"] = c.Id,
                ["unique_id"] = c.UniqueId,
                ["category"] = c.Category,
                ["family"] = c.Family,
                ["type"] = c.Type,
                ["name"] = c.Name,
                ["level"] = c.Level,
                ["room"] = c.Room,
                ["location"] = loc,
                ["count"] = 1,
                ["attributes"] = attrs,
            };
        }
    }
}
