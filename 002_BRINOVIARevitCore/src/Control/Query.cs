/*
 * Turns a command's target argument into the model elements it names, and builds ranked
 * suggestions when it names none or several. The host describes each element as an
 * ElementDescriptor. TargetResolver.Resolve normalizes the target and filters those rows by the
 * first key given: selection, pid, name, category or material. It then either returns the hits or
 * throws a CommandFailure whose candidate list gives the caller a way to retry. Fuzzy scores names
 * for those suggestions, with a lower score meaning a closer match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Control
{

    /// <summary>One element as the matcher sees it, in one pure record, so matching
    /// and ranking are testable without a Revit install. The host fills these from
    /// its model.</summary>
    public class ElementDescriptor
    {
        /// <summary>
        /// Compared with plain string equality when resolving by pid, so it must be exactly the
        /// text the server sends back.
        /// </summary>
        public string Id = "";
        public string UniqueId = "";
        public string Category = "";
        public string Family = "";
        /// <summary>The type name.</summary>
        public string Type = "";
        public string Name = "";
        /// <summary>The level name.</summary>
        public string Level = "";
        public string Room = "";
        /// <summary>
        /// Searched case-insensitively by material targets and used as the fallback pool of
        /// material names for suggestions.
        /// </summary>
        public List<string> Materials = new List<string>();
        public double[] Location; // centre [x, y, z]
        /// <summary>
        /// Bounds indexes entries 0 to 2 of both arrays, so each needs at least three values when
        /// set.
        /// </summary>
        public double[] BoundsMin;
        public double[] BoundsMax;
        /// <summary>Opaque to Query: the host maps a match back to its live element.</summary>
        public object Handle;

        /// <summary>
        /// Family "Basic Wall" with Type "Generic 200" gives "Basic Wall: Generic 200"; with only
        /// one set, that one alone; with neither, "".
        /// </summary>
        public string FamilyType
        {
            get
            {
                if (Family.Length > 0 && Type.Length > 0) return Family + ": " + Type;
                return Family.Length > 0 ? Family : Type;
            }
        }
        /// <summary>
        /// Falls back from Name to FamilyType to Category plus Id. A name equal to the family-type
        /// text under Text.CiEq is not repeated, so "Door" with family type "Door" stays "Door".
        /// </summary>
        public string Label
        {
            get
            {
                var ft = FamilyType;
                if (Name.Length == 0) return ft.Length > 0 ? ft : Category + " " + Id;
                return ft.Length == 0 || Text.CiEq(Name, ft) ? Name : Name + " (" + ft + ")";
            }
        }
        /// <summary>
        /// Family goes out under "definition" and Category under "tag". These are the objects
        /// listed in ambiguity errors and in the Candidates recovery list.
        /// </summary>
        public JsonObject Describe()
        {
            return new JsonObject
            {
                ["pid"] = Id, ["unique_id"] = UniqueId, ["name"] = Name,
                ["definition"] = Family, ["type"] = Type,
                ["tag"] = Category, ["level"] = Level, ["room"] = Room,
            };
        }
        /// <summary>
        /// Returns null unless both corners are set. Size is max minus min on each axis, so min
        /// [0,0,0] and max [2,1,3] give size [2,1,3].
        /// </summary>
        public JsonObject Bounds()
        {
            JsonArray A(double[] v) => new JsonArray(J.Num(v[0], 3), J.Num(v[1], 3), J.Num(v[2], 3));
            if (BoundsMin == null || BoundsMax == null) return null;
            return new JsonObject
            {
                ["min"] = A(BoundsMin), ["max"] = A(BoundsMax),
                ["size"] = A(new double[] { BoundsMax[0] - BoundsMin[0], BoundsMax[1] - BoundsMin[1], BoundsMax[2] - BoundsMin[2] }),
            };
        }
    }

    /// <summary>Ranked name matching. Pure.</summary>
    public static class Fuzzy
    {
        /// <summary>
        /// Caps Rank's output, the rows listed in an ambiguity error and the length of the
        /// Candidates list.
        /// </summary>
        public const int MaxCandidates = 10;

        /// <summary>0 = equal, 0.2 = substring, 0.5+ = word overlap, 1+ = edit distance
        /// scaled by length. Matching, not grading.</summary>
        public static double Score(string name, string query)
        {
            // Both sides are trimmed and lower-cased, so every comparison below is
            // case-insensitive.
            var n = (name ?? "").Trim().ToLowerInvariant();
            var q = (query ?? "").Trim().ToLowerInvariant();
            // The empty-name check comes before equality, so an empty name scores 9 even against
            // an empty query. Nine is worse than any other score, which is at most 2.
            if (n.Length == 0) return 9;
            if (n == q) return 0;
            if (q.Length == 0) return 9;
            // Containment either way counts, so "door" against "single door" scores 0.2.
            if (n.Contains(q) || q.Contains(n)) return 0.2;
            var nw = Words(n); var qw = Words(q);
            var shared = nw.Intersect(qw).Count();
            // Scores run from 0.5 up to below 0.9 by the share of query words found. "wall basic"
            // against "basic brick wall" shares 2 of 3 words and scores about 0.63.
            if (shared > 0) return 0.5 + (1.0 - shared / (double)Math.Max(qw.Count, 1)) * 0.4;
            // The edit distance is divided by the longer length, so this lands between 1 and 2.
            // "dor" against "door" is distance 1 over length 4, giving 1.25.
            return 1.0 + Levenshtein(n, q) / (double)Math.Max(n.Length, q.Length);
        }

        static List<string> Words(string s)
        {
            // Input is already lower-cased here, so splitting on anything outside a-z and 0-9
            // yields words. Distinct makes the shared-word count count each word once.
            return System.Text.RegularExpressions.Regex.Split(s, "[^a-z0-9]+").Where(w => w.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// Two-row dynamic programme: prev holds the distances from the first i characters of a to
        /// each prefix of b. This uses memory proportional to b's length.
        /// </summary>
        public static int Levenshtein(string a, string b)
        {
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;
            var prev = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 0; i < a.Length; i++)
            {
                var cur = new int[b.Length + 1];
                cur[0] = i + 1;
                for (int j = 0; j < b.Length; j++)
                    cur[j + 1] = Math.Min(Math.Min(prev[j + 1] + 1, cur[j] + 1), prev[j] + (a[i] == b[j] ? 0 : 1));
                prev = cur;
            }
            return prev[b.Length];
        }

        /// <summary>Best-scoring names first, ties broken by ordinal order.</summary>
        public static List<string> Rank(IEnumerable<string> names, string query, int max = MaxCandidates)
        {
            // Blank names are dropped and exact duplicates removed case-sensitively, so "Wall" and
            // "wall" both survive. Equal scores fall back to ordinal order.
            return names.Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => Score(n, query), Comparer<double>.Default)
                .ThenBy(n => n, StringComparer.Ordinal)
                .Take(max).ToList();
        }
    }

    /// <summary>Resolving a TargetSpec to elements, and ranking candidates for a
    /// recovery path. Pure.</summary>
    public static class TargetResolver
    {
        /// <summary>Normalize a target argument: a non-blank string is a name, a
        /// non-empty object is used whole; anything else fails.</summary>
        public static JsonObject Normalize(JsonNode target)
        {
            // A string becomes {name: s}, and a non-empty object is returned as the same instance.
            // A blank string, an empty object, an array or null all reach the throw.
            if (target is JsonValue jv)
            {
                var s = J.Str(jv);
                if (s.Trim().Length > 0) return new JsonObject { ["name"] = s };
            }
            if (target is JsonObject o && o.Count > 0) return o;
            throw new CommandFailure("target is required: {name} | {pid} | {tag} | {material} | {selection: true}");
        }

        /// <summary>Resolve a TargetSpec to rows. With {selection}, the rows whose ids
        /// are in <paramref name="selectedIds"/>; an empty selection fails.</summary>
        public static List<ElementDescriptor> Resolve(IList<ElementDescriptor> rows, JsonNode targetNode,
            bool all = false, ICollection<string> selectedIds = null,
            IEnumerable<string> categoryNames = null, IEnumerable<string> materialNames = null)
        {
            var t = Normalize(targetNode);
            // Either the all argument or an all key inside the target turns on multi-element
            // results.
            all = all || J.Truthy(t["all"]);
            List<ElementDescriptor> hits;
            string what;

            // The branch order sets priority, so {name: "X", tag: "Walls"} resolves by name alone
            // and the tag is ignored.
            if (J.Truthy(t["selection"]))
            {
                if (selectedIds == null || selectedIds.Count == 0)
                    throw new CommandFailure("Nothing is selected in Revit");
                hits = rows.Where(r => selectedIds.Contains(r.Id)).ToList();
                if (hits.Count == 0) throw new CommandFailure("The selection contains no elements BRINOVIA can act on");
                // Forcing all means a multi-element selection never trips the ambiguity check
                // below.
                what = "the selection"; all = true;
            }
            else if (!J.IsBlank(J.Pick(t, "pid", "id", "element_id")))
            {
                var want = J.Str(J.Pick(t, "pid", "id", "element_id")).Trim();
                // The id must match exactly, but UniqueId is compared through Text.CiEq.
                hits = rows.Where(r => r.Id == want || Text.CiEq(r.UniqueId, want)).ToList();
                what = "pid " + want;
            }
            else if (!J.IsBlank(t["name"]))
            {
                var want = J.Str(t["name"]);
                // Each fallback tier runs only when the one before found nothing. The tiers are
                // Name, then family-type written "F: T" or "F : T", then Type, then Family.
                hits = rows.Where(r => Text.CiEq(r.Name, want)).ToList();
                if (hits.Count == 0) hits = rows.Where(r => Text.CiEq(r.FamilyType, want) || Text.CiEq(r.Family + " : " + r.Type, want)).ToList();
                if (hits.Count == 0) hits = rows.Where(r => Text.CiEq(r.Type, want)).ToList();
                if (hits.Count == 0) hits = rows.Where(r => Text.CiEq(r.Family, want)).ToList();
                what = "\"" + want + "\"";
            }
            else if (!J.IsBlank(J.Pick(t, "tag", "category")))
            {
                var want = J.Str(J.Pick(t, "tag", "category"));
                // Exact first; a trailing "s" or "es" on either side is the only leniency.
                hits = rows.Where(r => CategoryMatches(r.Category, want)).ToList();
                what = "category \"" + want + "\"";
                // Category and material misses throw here with their own name suggestions, so the
                // generic no-match check below is reached only from pid and name.
                if (hits.Count == 0)
                {
                    // Without a supplied list, the rows' own categories are ranked, and Rank
                    // removes the duplicates.
                    var have = categoryNames != null ? categoryNames.ToList() : rows.Select(r => r.Category).ToList();
                    throw new CommandFailure("No elements in " + what, Cands("tag", Fuzzy.Rank(have, want)));
                }
            }
            else if (!J.IsBlank(t["material"]))
            {
                var want = J.Str(t["material"]);
                hits = rows.Where(r => r.Materials.Any(m => Text.CiEq(m, want))).ToList();
                what = "material \"" + want + "\"";
                if (hits.Count == 0)
                {
                    var mats = materialNames != null ? materialNames.ToList() : rows.SelectMany(r => r.Materials).ToList();
                    throw new CommandFailure("Nothing in the model uses " + what, Cands("material", Fuzzy.Rank(mats, want)));
                }
            }
            else throw new CommandFailure("target must be one of {name}, {pid}, {tag}, {material}, {selection: true}");

            if (hits.Count == 0)
            {
                // The query text is taken from whichever key the target used and is scored against
                // row names for suggestions.
                var query = J.Str(J.Pick(t, "name", "pid", "id", "element_id", "material"));
                throw new CommandFailure("No element matched " + what, Candidates(rows, query));
            }
            // The message gives the full count while the list is capped. Fourteen matches report
            // "14 elements matched" and describe ten of them.
            if (hits.Count > 1 && !all)
            {
                var arr = new JsonArray();
                foreach (var h in hits.Take(Fuzzy.MaxCandidates)) arr.Add(h.Describe());
                throw new CommandFailure(hits.Count + " elements matched " + what +
                    ". Say which one (by pid or a unique Mark) or set all: true.", arr);
            }
            return hits;
        }

        /// <summary>Category match: exact first, then a trailing "s" or "es" on either
        /// side as the only leniency. Never a substring match.</summary>
        public static bool CategoryMatches(string category, string want)
        {
            // "Wall" matches "Walls" and "Box" matches "Boxes", but "Door" never matches "Door
            // Frames".
            if (Text.CiEq(category, want)) return true;
            var c = (category ?? "").Trim().ToLowerInvariant();
            var w = (want ?? "").Trim().ToLowerInvariant();
            if (c.Length == 0 || w.Length == 0) return false;
            return c == w + "s" || w == c + "s" || c == w + "es" || w == c + "es";
        }

        /// <summary>The nearest plausible elements by name/type/family, best first:
        /// the body of a recovery path.</summary>
        public static JsonArray Candidates(IEnumerable<ElementDescriptor> rows, string query)
        {
            // Each row keeps its best score across Name, FamilyType, Type and Family, and the list
            // is sorted best first.
            var scored = rows.Select(r => new { Row = r, S = new[] { Fuzzy.Score(r.Name, query), Fuzzy.Score(r.FamilyType, query), Fuzzy.Score(r.Type, query), Fuzzy.Score(r.Family, query) }.Min() })
                .OrderBy(x => x.S).ThenBy(x => x.Row.Name).ThenBy(x => x.Row.FamilyType);
            var seen = new HashSet<string>();
            var arr = new JsonArray();
            foreach (var x in scored)
            {
                // Rows sharing a name and family type appear once. The control-character separator
                // keeps "a"+"bc" apart from "ab"+"c".
                var key = x.Row.Name + "\u0001" + x.Row.FamilyType;
                if (!seen.Add(key)) continue;
                arr.Add(x.Row.Describe());
                if (arr.Count >= Fuzzy.MaxCandidates) break;
            }
            return arr;
        }

        /// <summary>
        /// Cands("tag", ["Walls", "Doors"]) gives [{"tag": "Walls"}, {"tag": "Doors"}], the shape
        /// of the category and material recovery lists.
        /// </summary>
        public static JsonArray Cands(string key, IEnumerable<string> names)
        {
            // One object per name, keyed by the given property name.
            var arr = new JsonArray();
            foreach (var n in names) arr.Add(new JsonObject { [key] = n });
            return arr;
        }
    }
}
