using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace WelleDex.Client.UI.Nui.Model {
	// One node of a parsed NUI layout tree.
	public sealed class NuiNode {
		public string Type = "", Id = "";
		public JsonObject Json = new JsonObject(); // the node definition: its properties
		public readonly List<NuiNode> Children = new();
		public readonly List<NuiTemplateCell> Template = new(); // a list's row template
		public float? Width, Height, Aspect, MarginOverride, PaddingOverride;

		// Filled in by layout — the node's own rectangle, the extent of its content, the
		// visible part of it, and whichever scrollbars were drawn.
		public NuiRect Frame;
		public NuiVec ContentSize, Viewport;
		public bool ShowScrollX, ShowScrollY;
		public bool IsRoot;

		/// <summary>
		/// An absent key and a JSON null value both come back as null.
		/// </summary>
		public JsonNode this[string key] => Json.TryGetPropertyValue(key, out var v) ? v : null;

		public bool IsLine => Type is "row" or "col";
		public bool IsGroup => Type == "group";

		// "border 0" switches the panel border off; everything else keeps it.
		public bool Border { get { var v = Json["border"]; return v == null || NuiBinds.Number(v) != 0; } }

		// Outer margin — the gap to an element's neighbours. The root and spacers get none.
		public float Margin => MarginOverride ?? (IsRoot || Type == "spacer" ? 0f : 2f);
		// Whether the node deflates its content by its padding (lines, groups and lists)
		// rather than being shifted by it.
		public bool PadsInside => IsLine || Type is "group" or "list";
		// Inner padding. Groups and lists default to 4.
		public float Padding => PaddingOverride ?? (Type is "group" or "list" ? 4f : 0f);
		// Scrollbar mode; lists default to 2, everything else to 4.
		public int Scrollbars { get { var v = Json["scrollbars"]; return v != null && NuiBinds.Number(v) is double d ? (int)d : Type == "list" ? 2 : 4; } }

		public static NuiNode Parse(JsonNode json) {
			var n = new NuiNode();
			if (json is not JsonObject o) return n;
			n.Json = o;
			// A missing or non-string type leaves "", which matches none of the layout's type
			// cases.
			n.Type = o["type"] is JsonValue t && t.TryGetValue<string>(out var ty) ? ty : "";
			n.Id = o["id"] is JsonValue i && i.TryGetValue<string>(out var id) ? id : "";
			n.Width = Positive(o["width"]); n.Height = Positive(o["height"]); n.Aspect = Positive(o["aspect"]);
			n.MarginOverride = NonNegative(o["margin"]); n.PaddingOverride = NonNegative(o["padding"]);
			if (o["children"] is JsonArray kids)
				foreach (var c in kids) if (c is JsonObject) n.Children.Add(Parse(c));
			if (o["row_template"] is JsonArray rt)
				foreach (var entry in rt) {
					// Each template entry is [element, width, variable]. Only the element is
					// required, and empty entries are skipped.
					if (entry is not JsonArray pair || pair.Count == 0) continue;
					// A missing or negative width becomes 0, which gives the column only an even
					// share of the spare width.
					float width = pair.Count > 1 ? (float)(NuiBinds.Number(pair[1]) ?? 0) : 0;
					bool variable = pair.Count > 2 && NuiBinds.Number(pair[2]) is double s && s != 0;
					n.Template.Add(new(Parse(pair[0]), MathF.Max(0, width), variable));
				}
			return n;
		}

		/// <summary>
		/// Zero or negative counts as unset, so width 0 lets layout decide the size.
		/// </summary>
		static float? Positive(JsonNode v) => NuiBinds.Number(v) is double d && d > 0 ? (float)d : null;

		// Margin and padding accept zero; only negative values are refused.
		static float? NonNegative(JsonNode v) => NuiBinds.Number(v) is double d && d >= 0 ? (float)d : null;

		// Pre-order walk, children left to right — searches and queries go down it.
		public IEnumerable<NuiNode> Descendants() {
			foreach (var c in Children) {
				yield return c;
				foreach (var d in c.Descendants()) yield return d;
			}
		}
		/// <summary>
		/// An empty id never matches, even though unnamed nodes carry "".
		/// </summary>
		public NuiNode Find(string id) => id.Length == 0 ? null : Descendants().FirstOrDefault(d => d.Id == id);

		// Replaces all children with the single given one.
		public void ReplaceChild(NuiNode child) { Children.Clear(); Children.Add(child); }
	}
}
