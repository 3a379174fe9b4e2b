using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleDex.Client.UI.Nui.Model {
	// The layout pass and the arithmetic it uses — also testable here.
	public static class NuiLayout {
		// A node's preferred outer size: its explicit width/height, completed by its aspect
		// and, for lines, by their children; null where unknown.
		public static (float? W, float? H) Preferred(NuiNode n) {
			float? w = n.Width, h = n.Height;
			if (n.Aspect is float r) {
				// Aspect is width over height: height 50 with aspect 2 gives width 100.
				if (w == null && h != null) w = h * r;
				else if (h == null && w != null) h = w / r; // aspect only matters when size isn't fixed
			}
			if (n.IsLine && n.Children.Count > 0) {
				bool horizontal = n.Type == "row";
				var kids = n.Children.Select(Preferred).ToList();
				var main = kids.Select((p, i) => horizontal ? p.W : p.H).ToList();
				// Line children are measured across without their margins; other children keep
				// them.
				var cross = kids.Select((p, i) => horizontal ? p.H : p.W).Select((d, i) =>
					d is float f ? f - (n.Children[i].IsLine ? 2 * n.Children[i].Margin : 0) : (float?)null)
					.Where(x => x != null).Select(x => x.Value).ToList();
				float pad = 2 * n.Padding;
				// One child of unknown length makes the whole total unknown, so the line then
				// stretches.
				float? mainTotal = main.All(x => x != null) ? main.Select(x => x.Value).Sum() + pad : null;
				// The widest known child sets the cross size, and unknown ones are ignored.
				float? crossMax = cross.Count > 0 ? cross.Max() + pad : null;
				if (horizontal) { w ??= mainTotal; h ??= crossMax; } else { h ??= mainTotal; w ??= crossMax; }
			}
			// The margin is added on both sides: width 100 with margin 2 gives 104.
			float e = 2 * n.Margin;
			return (w == null ? null : w + e, h == null ? null : h + e);
		}

		// Set every node's frame: shrink the outer rect by the node's margin, then lay out
		// its content in the node's own coordinates.
		public static void Arrange(NuiNode n, NuiRect outer) {
			n.Frame = outer.Deflate(n.Margin);
			// Lines, groups and lists deflate their content by their padding; every other
			// node is shifted by it instead, keeping its own size.
			if (!n.PadsInside && n.Padding > 0) n.Frame = new(n.Frame.X + n.Padding, n.Frame.Y + n.Padding, n.Frame.W, n.Frame.H);
			var content = new NuiRect(0, 0, n.Frame.W, n.Frame.H).Deflate(n.PadsInside ? n.Padding : 0);
			switch (n.Type) {
				case "row": ArrangeLine(n, content, true); break;
				case "col": ArrangeLine(n, content, false); break;
				case "group": ArrangeGroup(n, content); break; // one held child
				default: n.ContentSize = new(content.W, content.H); n.Viewport = n.ContentSize; break;
			}
		}

		static void ArrangeLine(NuiNode n, NuiRect content, bool horizontal) {
			float avail = horizontal ? content.W : content.H, cross = horizontal ? content.H : content.W;
			var size = new float?[n.Children.Count];
			var crossSize = new float[n.Children.Count];
			float fixedTotal = 0; int fixedCount = 0;
			for (int i = 0; i < n.Children.Count; i++) {
				var c = n.Children[i];
				var (w, h) = Preferred(c);
				float? want = horizontal ? w : h;
				float? cs = horizontal ? h : w;
				// A child with no cross size fills the line's whole cross extent.
				crossSize[i] = cs ?? cross;
				// An aspect-only child takes a main-axis size proportional to its cross size.
				if (want == null && c.Aspect is float r && c.Width == null && c.Height == null)
					want = MathF.Max(0, crossSize[i] - 2 * c.Margin) is float t
						? (horizontal ? t * r : t / r) + 2 * c.Margin : null;
				size[i] = want;
				if (want != null) fixedTotal += want.Value; else fixedCount++;
			}
			// Unsized children split the leftover evenly: 300 free, 100 fixed and two unsized
			// gives 100 each. Sized children are never shrunk, and overflow is not clipped.
			float growEach = fixedCount > 0 ? MathF.Max(0, (avail - fixedTotal) / fixedCount) : 0;
			float at = horizontal ? content.X : content.Y;
			for (int i = 0; i < n.Children.Count; i++) {
				float main = size[i] ?? growEach;
				var odef = horizontal ? new NuiRect(at, content.Y, main, crossSize[i]) : new NuiRect(content.X, at, crossSize[i], main);
				Arrange(n.Children[i], odef);
				at += main;
			}
			n.ContentSize = new(content.W, content.H);
			n.Viewport = n.ContentSize;
		}

		// Two passes decide which scrollbars show, since one bar's space may make the other
		// needed; the held child is then arranged at its content size.
		static void ArrangeGroup(NuiNode n, NuiRect content) {
			var c = n.Children.FirstOrDefault();
			var (defW, defH) = c != null ? Preferred(c) : ((float?)null, (float?)null);
			int sb = n.Scrollbars;
			// Mode 1 is horizontal only, 2 vertical only, and 3 shows both bars always. Mode 4
			// shows either bar only when needed. Any other value allows none.
			bool hor = sb is 1 or 3 or 4, ver = sb is 2 or 3 or 4;
			bool showX = sb is 1 or 3, showY = sb is 2 or 3;
			float vx = content.W, vy = content.H;
			// A bar shown in the first pass takes 12 from the other axis, which the second pass
			// may then need to cover. A bar, once shown, is never hidden.
			for (int iter = 0; iter < 2; iter++) {
				vx = content.W - (showY ? 12 : 0); vy = content.H - (showX ? 12 : 0);
				if (ver && defH is float dh && dh > vy) showY = true;
				if (hor && defW is float dw && dw > vx) showX = true;
			}
			// The viewport is clamped at 0 when a bar is wider than the space.
			vx = MathF.Max(0, content.W - (showY ? 12 : 0)); vy = MathF.Max(0, content.H - (showX ? 12 : 0));
			// Content is never smaller than the viewport, and it exceeds it only on an axis that
			// may scroll.
			float cw = hor && defW is float dw2 && dw2 > vx ? (float)defW : vx;
			float ch = ver && defH is float dh2 && dh2 > vy ? (float)defH : vy;
			n.ShowScrollX = showX; n.ShowScrollY = showY;
			n.Viewport = new(vx, vy); n.ContentSize = new(cw, ch);
			if (c != null) Arrange(c, new(0, 0, cw, ch));
		}

		/// <summary>
		/// Example: row height 20 gives a 24 pitch.
		/// </summary>
		public static float ListPitch(float rowHeight) => rowHeight + 4;

		// Column widths: a width > 0 column gets its width plus its margins, plus — if marked
		// variable — an even share of what's left; a width <= 0 column gets only the share.
		public static NuiRect[] ListCells(IReadOnlyList<NuiTemplateCell> cells, float width, float rowHeight) {
			var rects = new NuiRect[cells.Count];
			float pitch = ListPitch(rowHeight);
			float fixedTotal = 0; int growCount = 0;
			foreach (var c in cells) {
				if (c.Width > 0) fixedTotal += c.Width + 2 * c.Element.Margin;
				if (c.Width <= 0 || c.Variable) growCount++;
			}
			// Example: width 300, cells (100), (0) and (50, variable), margin 2. The fixed total
			// is 158, and the two growing cells get 71 each. Widths come out as 104, 71 and 125.
			float growEach = growCount > 0 ? MathF.Max(0, (width - fixedTotal) / growCount) : 0;
			float at = 0;
			for (int i = 0; i < cells.Count; i++) {
				var c = cells[i];
				float w = c.Width > 0 ? c.Width + 2 * c.Element.Margin : 0;
				if (c.Width <= 0 || c.Variable) w += growEach;
				rects[i] = new(at, 0, w, pitch);
				at += w;
			}
			return rects;
		}

		// The total of the fixed column widths, margins included.
		public static float ListMinWidth(IReadOnlyList<NuiTemplateCell> cells) => cells.Sum(c => c.Width > 0 ? c.Width + 2 * c.Element.Margin : 0);
	}
}
