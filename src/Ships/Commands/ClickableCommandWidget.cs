/*
 * Turns a completed mouse press into a click that subclasses handle through OnClicked.
 */
using Halfling.Geometry;

namespace Garvetix.Ships.Commands;

internal abstract class ClickableCommandWidget : CommandWidget
{
	protected abstract void OnClicked(ref Command? replacementCommand);

	protected ClickableCommandWidget(CommandWidgetRules rules, Command command)
		: base(rules, command)
	{
	}

	public override bool Input(float pixelToWorldScale, Vector2 origin, Vector2 worldMouseLoc, ref Command? replacementCommand, bool alreadyReacted)
	{
		bool wasMouseDown = base.IsMouseDown;
		bool result = base.Input(pixelToWorldScale, origin, worldMouseLoc, ref replacementCommand, alreadyReacted);
		// The click fires only after base input sees the button release while the pointer is still
		// over the widget.
		if (wasMouseDown && !base.IsMouseDown && base.IsMouseOver)
		{
			OnClicked(ref replacementCommand);
		}
		return result;
	}
}
