// Stands in for the missing Halfling engine: WidgetComponent, the base of the parts a widget is built from
// (renderers, child lists, controllers). A widget's component collection calls AttachTo when a component is
// added and Detach when it is removed, and Input/Draw once a frame while the widget is active.
using Halfling.Gui.Components.Toggles;

namespace Halfling.Gui.Components;

public abstract class WidgetComponent : IActiveStateToggled
{
	public Widget? Widget { get; private set; }

	public bool SelfActive { get; set; } = true;

	public bool IsActive => SelfActive && Widget != null && Widget.IsActive;

	public void AttachTo(Widget widget)
	{
		if (ReferenceEquals(Widget, widget))
			return;
		Detach();
		Widget = widget;
		OnAttached(widget);
	}

	public void Detach()
	{
		var old = Widget;
		if (old == null)
			return;
		Widget = null;
		OnDetached(old);
	}

	protected virtual void OnAttached(Widget widget) { }
	protected virtual void OnDetached(Widget widget) { }

	/// <summary>Called once a frame by the owning widget (its ProcessInput) while it is active.</summary>
	public virtual void Input() { }

	/// <summary>Called once a frame by the owning widget (its ProcessDraw) while it is active.</summary>
	public virtual void Draw() { }

	public virtual void CopySettingsFrom(WidgetComponent source)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source));
		SelfActive = source.SelfActive;
	}
}
