// Stand-in for Revit's API (see README): views, sheets and their in-memory state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        internal ViewType ViewTypeValue;
        internal HashSet<long> Hidden = new HashSet<long>();
        internal ElementId LevelIdValue = ElementId.InvalidElementId;
        public View() { Bic = BuiltInCategory.OST_Views; }
        public ViewType ViewType => ViewTypeValue;
        public bool IsTemplate { get; internal set; }
        public bool CanBePrinted => ViewTypeValue != ViewType.Schedule && ViewTypeValue != ViewType.Internal;
        public Level GenLevel => Document?.GetElement(LevelIdValue) as Level;

        public override string Name
        {
            get => base.Name;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Exceptions.ArgumentsInconsistentException("A view name cannot be empty.");
                if (Document != null && Document.Elements.OfType<View>().Any(v => v != this && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Exceptions.ArgumentsInconsistentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        /// <summary>
        /// Only ViewDuplicateOption.Duplicate is accepted here, so WithDetailing and AsDependent
        /// give false. Revit also allows those two options for many view types.
        /// </summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => ViewTypeValue != ViewType.DrawingSheet && option == ViewDuplicateOption.Duplicate;

        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new Exceptions.InvalidOperationException("This view cannot be duplicated.");
            var copy = (View)Activator.CreateInstance(GetType(), true);
            var o = new JsonObject();
            Write(o);
            copy.Read(o);
            copy.ViewTypeValue = ViewTypeValue;
            copy.TypeIdValue = TypeIdValue;
            copy.Hidden = new HashSet<long>(Hidden);
            copy.LevelIdValue = LevelIdValue;
            var baseName = Name + " Copy 1";
            var n = 1;
            while (Document.Elements.OfType<View>().Any(v => v.Name == baseName)) baseName = Name + " Copy " + (++n);
            copy.Name = baseName;
            return Document.Add(copy).Id;
        }

        public bool CanCategoryBeHidden(ElementId categoryId) =>
            Category.ModelCategories.Any(b => (long)b == categoryId.Value) && ViewTypeValue != ViewType.DrawingSheet;

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new Exceptions.ArgumentsInconsistentException("This category cannot be hidden in this view.");
            var was = Hidden.Contains(categoryId.Value);
            Change(() => { if (was) Hidden.Add(categoryId.Value); else Hidden.Remove(categoryId.Value); });
            if (hide) Hidden.Add(categoryId.Value); else Hidden.Remove(categoryId.Value);
        }

        public bool GetCategoryHidden(ElementId categoryId) => Hidden.Contains(categoryId.Value);

        /// <summary>Whether the element shows in this view: a model element whose category is not hidden (on the view's level for plans).</summary>
        internal bool Shows(Element e)
        {
            if (e is ElementType || e is View || e.Category == null || e.Category.CategoryType != CategoryType.Model) return e is ImageInstance i && i.ViewId == Id;
            return !Hidden.Contains((long)e.Bic);
        }

        internal override void Write(JsonObject o)
        {
            o["view_type"] = (int)ViewTypeValue;
            o["template"] = IsTemplate;
            o["hidden"] = new JsonArray(Hidden.Select(h => (JsonNode)h).ToArray());
            o["level"] = LevelIdValue.Value;
        }

        internal override void Read(JsonObject o)
        {
            ViewTypeValue = (ViewType)(int)o["view_type"];
            IsTemplate = (bool)o["template"];
            Hidden = new HashSet<long>(o["hidden"].AsArray().Select(n => (long)n));
            LevelIdValue = IdOf(o["level"]);
        }
    }

    public class View3D : View
    {
        ViewOrientation3D _o = new ViewOrientation3D(new XYZ(-60, -60, 45), new XYZ(0.408, 0.408, 0.816), new XYZ(0.577, 0.577, -0.577));
        public View3D() { ViewTypeValue = ViewType.ThreeD; }
        public bool IsLocked { get; internal set; }
        public bool IsPerspective { get; internal set; }
        public ViewOrientation3D GetOrientation() => _o;

        public void SetOrientation(ViewOrientation3D o)
        {
            if (IsLocked) throw new Exceptions.InvalidOperationException("The view is locked.");
            var old = _o;
            Change(() => _o = old);
            _o = o;
        }

        static View3D Make(Document doc, ElementId typeId, bool perspective)
        {
            if (!(doc.GetElement(typeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentsInconsistentException("The view family type is not a 3D type.");
            var name = "3D View 1";
            for (int i = 2; doc.Elements.OfType<View>().Any(v => v.Name == name); i++) name = "3D View " + i;
            return doc.Add(new View3D { Name = name, IsPerspective = perspective, TypeIdValue = typeId });
        }

        public static View3D CreatePerspective(Document doc, ElementId viewFamilyTypeId) => Make(doc, viewFamilyTypeId, true);
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId) => Make(doc, viewFamilyTypeId, false);

        internal override void Write(JsonObject o)
        {
            base.Write(o);
            o["eye"] = Pt(_o.EyePosition); o["up"] = Pt(_o.UpDirection); o["forward"] = Pt(_o.ForwardDirection);
            o["locked"] = IsLocked; o["perspective"] = IsPerspective;
        }

        internal override void Read(JsonObject o)
        {
            base.Read(o);
            _o = new ViewOrientation3D(Pt(o["eye"]), Pt(o["up"]), Pt(o["forward"]));
            IsLocked = (bool)o["locked"]; IsPerspective = (bool)o["perspective"];
        }
    }

    public class ViewPlan : View
    {
        public ViewPlan() { ViewTypeValue = ViewType.FloorPlan; }
    }

    public class ViewDrafting : View
    {
        public ViewDrafting() { ViewTypeValue = ViewType.DraftingView; }

        public static ViewDrafting Create(Document doc, ElementId viewFamilyTypeId)
        {
            if (!(doc.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.Drafting)
                throw new Exceptions.ArgumentsInconsistentException("The view family type is not a drafting type.");
            var name = "Drafting 1";
            for (int i = 2; doc.Elements.OfType<View>().Any(v => v.Name == name); i++) name = "Drafting " + i;
            return doc.Add(new ViewDrafting { Name = name, TypeIdValue = viewFamilyTypeId });
        }
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewTypeValue = ViewType.DrawingSheet; Bic = BuiltInCategory.OST_Sheets; }
        /// <summary>
        /// Every new sheet starts as A101, and the setter has no uniqueness check. Revit gives a
        /// new sheet a number that is not already used, and it throws when a sheet number is set to
        /// one already in use.
        /// </summary>
        public string SheetNumber { get; set; } = "A101";
        public bool IsPlaceholder { get; internal set; }
        internal override void Write(JsonObject o) { base.Write(o); o["number"] = SheetNumber; }
        internal override void Read(JsonObject o) { base.Read(o); SheetNumber = (string)o["number"]; }
    }
}
