using System;
using System.Linq;

namespace WelleDex.Client.UI.Nui.Model {
	// Window placement arithmetic. (-1,-1) screen center, (-2,-2) mouse
	// position, (-3,-3) centred on the mouse.
	// A width or height of zero or less takes the default size.
	public static class NuiGeometry {
		public static NuiRect Place(NuiRect requested, NuiVec screen, NuiVec mouse,
			NuiRect? sizeConstraint = null, NuiRect? edgeConstraint = null) {
			float w = requested.W, h = requested.H;
			// The defaults are 400 by 300.
			if (w <= 0) w = 400;
			if (h <= 0) h = 300;
			// X and Y are minimum sizes, and W and H are maximums. The maximums apply last, so
			// they win on a conflict.
			if (sizeConstraint is NuiRect c) {
				if (c.X > 0) w = MathF.Max(w, c.X);
				if (c.Y > 0) h = MathF.Max(h, c.Y);
				if (c.W > 0) w = MathF.Min(w, c.W);
				if (c.H > 0) h = MathF.Min(h, c.H);
			}
			float x = Axis(requested.X, w, screen.X, mouse.X),
				  y = Axis(requested.Y, h, screen.Y, mouse.Y);
			if (edgeConstraint is NuiRect ec) {
				// W and H keep the window that far from the right and bottom edges. X and Y come
				// after and win, keeping it off the left and top.
				if (ec.W > 0) x = MathF.Min(x, screen.X - ec.W - w);
				if (ec.H > 0) y = MathF.Min(y, screen.Y - ec.H - h);
				if (ec.X > 0) x = MathF.Max(x, ec.X);
				if (ec.Y > 0) y = MathF.Max(y, ec.Y);
			}
			// Only the position is rounded, and the size is kept as computed.
			return new(MathF.Round(x), MathF.Round(y), w, h);
		}

		static float Axis(float requested, float size, float screen, float mouse) => requested switch {
			-1 => (screen - size) / 2,
			-2 => mouse,
			-3 => mouse - size / 2,
			_ => requested,
		};

		// An axis whose minimum and maximum size constraints are equal can't be resized.
		public static bool Resizable(NuiRect? sizeConstraint, bool horizontal) =>
			sizeConstraint is not NuiRect c
			|| (horizontal ? !(c.X > 0 && c.X == c.W) : !(c.Y > 0 && c.Y == c.H));
	}
}
