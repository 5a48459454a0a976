// Stands in for the missing Halfling engine: the layout algorithms a child list places its children with
// (Halfling.Gui.LayoutAlgorithms). Each sets the children's rects inside a client area (local coordinates) and
// returns the size they cover. Children with IgnoreInLayout keep their rects.
using Halfling.Geometry;
using Halfling.Gui.Components.Children;

namespace Halfling.Gui;

public static class LayoutAlgorithms
{
	/// <summary>One under another, each as wide as the area.</summary>
	public static readonly ILayoutAlgorithm StretchTopToBottom = new StackLayout(vertical: true, stretch: true, align: 0f, fromEnd: false);

	/// <summary>One beside another, each as tall as the area.</summary>
	public static readonly ILayoutAlgorithm StretchLeftToRight = new StackLayout(vertical: false, stretch: true, align: 0f, fromEnd: false);

	/// <summary>Centered, one under another from the top.</summary>
	public static readonly ILayoutAlgorithm CenterTop = new StackLayout(vertical: true, stretch: false, align: 0.5f, fromEnd: false);

	/// <summary>Centered, one over another from the bottom.</summary>
	public static readonly ILayoutAlgorithm CenterBottom = new StackLayout(vertical: true, stretch: false, align: 0.5f, fromEnd: true);

	/// <summary>One column, centered in the area both ways.</summary>
	public static readonly ILayoutAlgorithm CenterMiddleByColumn = new CenteredColumnLayout();

	/// <summary>Left to right from the top-left corner, in one row.</summary>
	public static readonly ILayoutAlgorithm TileTopLeftHorizontal = new TileLayout(vertical: false, wrap: false, alignEnd: false);

	/// <summary>Left to right from the top-left corner, starting a new row when one is full.</summary>
	public static readonly ILayoutAlgorithm TileTopLeftHorizontalWrap = new TileLayout(vertical: false, wrap: true, alignEnd: false);

	/// <summary>Top to bottom from the top-left corner, starting a new column when one is full.</summary>
	public static readonly ILayoutAlgorithm TileTopLeftVerticalWrap = new TileLayout(vertical: true, wrap: true, alignEnd: false);

	/// <summary>Left to right along the bottom edge.</summary>
	public static readonly ILayoutAlgorithm TileBottomLeftHorizontal = new TileLayout(vertical: false, wrap: false, alignEnd: true);

	/// <summary>Top to bottom along the right edge.</summary>
	public static readonly ILayoutAlgorithm TileTopRightVertical = new TileLayout(vertical: true, wrap: false, alignEnd: true);

	static IEnumerable<Widget> Placed(IReadOnlyList<Widget> children) => children.Where(c => c != null && c.SelfActive && !c.IgnoreInLayout);

	sealed class StackLayout : ILayoutAlgorithm
	{
		readonly bool _vertical, _stretch, _fromEnd;
		readonly float _align;

		public StackLayout(bool vertical, bool stretch, float align, bool fromEnd)
		{
			_vertical = vertical;
			_stretch = stretch;
			_align = align;
			_fromEnd = fromEnd;
		}

		public Vector2 Layout(IReadOnlyList<Widget> children, Vector2 clientSize, Vector2 widgetPadding)
		{
			var placed = Placed(children).ToList();
			float along = 0, across = 0;
			float cross = _vertical ? clientSize.X : clientSize.Y;
			float total = 0;
			foreach (var c in placed)
				total += (_vertical ? c.Height : c.Width);
			total += Math.Max(0, placed.Count - 1) * (_vertical ? widgetPadding.Y : widgetPadding.X);
			float start = _fromEnd ? (_vertical ? clientSize.Y : clientSize.X) - total : 0;
			foreach (var c in placed)
			{
				float len = _vertical ? c.Height : c.Width;
				float size = _stretch ? cross : (_vertical ? c.Width : c.Height);
				float offset = _stretch ? 0 : (cross - size) * _align;
				c.Rect = _vertical
					? new Rect(offset, start + along, size, len)
					: new Rect(start + along, offset, len, size);
				along += len + (_vertical ? widgetPadding.Y : widgetPadding.X);
				across = Math.Max(across, size);
			}
			if (placed.Count > 0)
				along -= _vertical ? widgetPadding.Y : widgetPadding.X;
			return _vertical ? new Vector2(across, along) : new Vector2(along, across);
		}
	}

	sealed class CenteredColumnLayout : ILayoutAlgorithm
	{
		public Vector2 Layout(IReadOnlyList<Widget> children, Vector2 clientSize, Vector2 widgetPadding)
		{
			var placed = Placed(children).ToList();
			float total = placed.Sum(c => c.Height) + Math.Max(0, placed.Count - 1) * widgetPadding.Y;
			float width = placed.Count == 0 ? 0 : placed.Max(c => c.Width);
			float y = (clientSize.Y - total) / 2;
			foreach (var c in placed)
			{
				float w = c.Width, h = c.Height;
				c.Rect = new Rect((clientSize.X - w) / 2, y, w, h);
				y += h + widgetPadding.Y;
			}
			return new Vector2(width, total);
		}
	}

	sealed class TileLayout : ILayoutAlgorithm
	{
		readonly bool _vertical, _wrap, _alignEnd;

		public TileLayout(bool vertical, bool wrap, bool alignEnd)
		{
			_vertical = vertical;
			_wrap = wrap;
			_alignEnd = alignEnd;
		}

		public Vector2 Layout(IReadOnlyList<Widget> children, Vector2 clientSize, Vector2 widgetPadding)
		{
			// Works along the main axis (x for rows, y for columns) and steps the cross axis per line.
			float limit = _vertical ? clientSize.Y : clientSize.X;
			float padMain = _vertical ? widgetPadding.Y : widgetPadding.X;
			float padCross = _vertical ? widgetPadding.X : widgetPadding.Y;
			float main = 0, cross = 0, lineSize = 0, maxMain = 0;
			var lines = new List<List<(Widget W, float Main, float Cross, float Len, float Size)>> { new() };
			foreach (var c in Placed(children))
			{
				float len = _vertical ? c.Height : c.Width;
				float size = _vertical ? c.Width : c.Height;
				if (_wrap && main > 0 && main + len > limit)
				{
					cross += lineSize + padCross;
					main = 0;
					lineSize = 0;
					lines.Add(new());
				}
				lines[lines.Count - 1].Add((c, main, cross, len, size));
				main += len + padMain;
				maxMain = Math.Max(maxMain, main - padMain);
				lineSize = Math.Max(lineSize, size);
			}
			float crossTotal = cross + lineSize;
			float crossLimit = _vertical ? clientSize.X : clientSize.Y;
			foreach (var line in lines)
			{
				foreach (var (w, m, cr, len, size) in line)
				{
					float crossPos = _alignEnd ? crossLimit - crossTotal + cr : cr;
					w.Rect = _vertical ? new Rect(crossPos, m, size, len) : new Rect(m, crossPos, len, size);
				}
			}
			return _vertical ? new Vector2(crossTotal, maxMain) : new Vector2(maxMain, crossTotal);
		}
	}
}
