using Garvetix.Gui;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;

namespace Garvetix.Game.SelectionStates;

internal abstract partial class BaseSelectionState
{
	/// <summary>
	/// Distance of cursor text from the cursor's hot spot, in UI units.
	/// </summary>
	private const float CURSOR_TEXT_OFFSET = 24f;

	/// <summary>
	/// Draws text just below and right of the mouse cursor, on a dark background; error text is
	/// drawn in the bad text colour.
	/// </summary>
	public static void DrawTextUnderCursor(string text, bool error = false)
	{
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		if (error)
		{
			text = WidgetRules.Instance.BadTextColor.FormatWithXml(text);
		}
		float offset = CURSOR_TEXT_OFFSET * GuiRoot.GlobalUIScale;
		DrawText(App.Mouse.Location + new Vector2(offset, offset), text, HAlignment.Left, VAlignment.Top);
	}
}
