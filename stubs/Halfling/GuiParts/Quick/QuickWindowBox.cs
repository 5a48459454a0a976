// Stands in for the missing Halfling engine: QuickWindowBox (Halfling.Gui.Quick), a window whose contents a Quick GUI
// callback builds each frame.
using Halfling.Gui.Quick.Components;
using Halfling.Serialization;

namespace Halfling.Gui.Quick;

[ReflectiveSerialization(Explicit = true)]
public class QuickWindowBox : WindowBox
{
	static QuickWindowBox? s_default;
	public static new QuickWindowBox Default => s_default ??= new QuickWindowBox(true);

	QuickWindowBox(bool template) : base((WindowBox?)null)
	{
		QuickWidgetManager = new QuickWidgetManager(null, this);
		Components.Add(QuickWidgetManager);
	}

	public QuickWindowBox(QuickGuiCallback? callback) : base((WindowBox?)null)
	{
		CopySettingsFrom(Default);
		QuickWidgetManager = new QuickWidgetManager(callback, this);
		Components.Add(QuickWidgetManager);
	}

	/// <summary>Runs the Quick GUI callbacks over this window's children each frame.</summary>
	public QuickWidgetManager QuickWidgetManager { get; }
}
