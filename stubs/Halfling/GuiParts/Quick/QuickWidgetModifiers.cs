// Stands in for the missing Halfling engine: modifiers of the Quick GUI (Halfling.Gui.Quick): small settings applied
// to each widget a Quick GUI call makes (size, placement, docking, auto-size, text style, input).
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;

namespace Halfling.Gui.Quick;

/// <summary>A setting applied to a widget made by a Quick GUI call.</summary>
public abstract class QuickWidgetModifier
{
	public abstract void Apply(Widget widget);

	/// <summary>A modifier from an action.</summary>
	public static QuickWidgetModifier From(Action<Widget> apply) => new ActionModifier(apply);

	sealed class ActionModifier : QuickWidgetModifier
	{
		readonly Action<Widget> _apply;
		public ActionModifier(Action<Widget> apply) => _apply = apply ?? throw new ArgumentNullException(nameof(apply));
		public override void Apply(Widget widget) => _apply(widget);
	}

	/// <summary>Applies a change to every text renderer of the widget.</summary>
	internal static QuickWidgetModifier Text(Action<WidgetTextRenderer> apply) => From(w =>
	{
		foreach (var r in w.Components.OfType<WidgetTextRenderer>())
			apply(r);
	});
}

public static class QuickWidgetModifiers
{
	public static QuickWidgetModifier Height(float height) => QuickWidgetModifier.From(w => w.Height = height);
	public static QuickWidgetModifier Width(float width) => QuickWidgetModifier.From(w => w.Width = width);

	/// <summary>Places the widget by percentages of its container (x, y, width, height).</summary>
	public static QuickWidgetModifier PercentileRect(float x, float y, float width, float height)
		=> QuickWidgetModifier.From(w => w.PercentileRect = new Halfling.Geometry.Rect(x, y, width, height));

	public static QuickWidgetModifier PercentileWidth(float width) => QuickWidgetModifier.From(w => w.PercentileWidth = width);

	public static QuickWidgetModifier Dock(DockMode dockMode) => QuickWidgetModifier.From(w => w.DockMode = dockMode);

	public static QuickWidgetModifier AutoWidth { get; } = QuickWidgetModifier.From(w => w.AutoSize.AutoWidthMode = AutoSizeMode.Fit);
	public static QuickWidgetModifier AutoHeight { get; } = QuickWidgetModifier.From(w => w.AutoSize.AutoHeightMode = AutoSizeMode.Fit);
	public static QuickWidgetModifier DisableAutoWidth { get; } = QuickWidgetModifier.From(w => w.AutoSize.AutoWidthMode = AutoSizeMode.None);
	public static QuickWidgetModifier DisableAutoHeight { get; } = QuickWidgetModifier.From(w => w.AutoSize.AutoHeightMode = AutoSizeMode.None);

	public static QuickWidgetModifier MinAutoWidth(float width) => QuickWidgetModifier.From(w => w.AutoSize.MinWidth = width);
	public static QuickWidgetModifier MinAutoHeight(float height) => QuickWidgetModifier.From(w => w.AutoSize.MinHeight = height);
	public static QuickWidgetModifier MaxAutoWidth(float width) => QuickWidgetModifier.From(w => w.AutoSize.MaxWidth = width);

	/// <summary>Pads the inside of a box (its children's area).</summary>
	public static QuickWidgetModifier BorderPadding(float left, float top, float right, float bottom) => QuickWidgetModifier.From(w =>
	{
		if (w is LayoutBox<Widget> box)
			box.Children.BorderPadding = new Borders(left, top, right, bottom);
	});

	public static QuickWidgetModifier ColorScale(Color color) => QuickWidgetModifier.From(w => w.RenderSettings.ColorScale = color);

	public static QuickWidgetModifier InputDisabled { get; } = QuickWidgetModifier.From(w => w.SelfInputActive = false);

	public static QuickWidgetModifier BlockOtherInputWhileFocused { get; } = QuickWidgetModifier.From(w =>
	{
		foreach (var field in w.Descendants.OfType<TextEditField>())
			field.BlockOtherInputWhileFocused = true;
	});

	public static QuickWidgetModifier TextAlignLeft { get; } = QuickWidgetModifier.Text(r => r.HAlignment = HAlignment.Left);
	public static QuickWidgetModifier XmlFormatting { get; } = QuickWidgetModifier.Text(r => r.XmlFormatting = true);
	public static QuickWidgetModifier WrapText { get; } = QuickWidgetModifier.Text(r => r.OversizeMode = OversizeMode.Wrap);
	public static QuickWidgetModifier Bold { get; } = QuickWidgetModifier.Text(r => r.FontStyle = Halfling.Graphics.Text.FontStyle.Bold);

	public static QuickWidgetModifier FontStyle(FontStyle style) => QuickWidgetModifier.Text(r => r.FontStyle = style);
}
