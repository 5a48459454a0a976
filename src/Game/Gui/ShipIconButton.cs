using Garvetix.Ships;
using Halfling.Gui;
using System;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Graphics;
using System.Numerics;

namespace Garvetix.Game.Gui;

/// <summary>
/// Represents a button with a ship icon on it.
/// </summary>
internal partial class ShipIconButton : Halfling.Gui.Button
{
	/// <summary>
	/// Gets a reference to the game GUI rules.
	/// </summary>
    public GameGuiRules Rules => GameApp.Rules.Game.GameGui;

	/// <summary>
	/// Represents a reference to the game this widget is related to.
	/// </summary>
	public GameRoot Game { get; }

	/// <summary>
	/// Gets the ship that is rendered inside this icon button.
	/// </summary>
	public Ship Ship { get; set; }

	/// <summary>
	/// Gets a delegate that returns the color factors that should be applied to the button and logo
	/// of the <see cref="Ship"/>.
	/// </summary>
	private readonly Func<Color> _getColorFactor;

	/// <summary>
	/// Determines whether <see cref="_getColorFactor"/> or the ship's own logo color factor is used.
	/// </summary>
	private readonly bool _useShipLogoColorFactor;

	/// <summary>
	/// Gets or sets the value used to expand the ship logo.
	/// </summary>
	public Borders InflateLogo { get; set; }

	/// <summary>
	/// Gets or sets whether the white outline to indicate that the ship is a redprint should be rendered.
	/// </summary>
	public bool ShowRedprints { get; set; }

	/// <summary>
	/// Initializes this ShipIconButton to use the specified <paramref name="ship"/>.
	/// </summary>
	/// <param name="game">The game this widget is for.</param>
	/// <param name="ship">The ship to display.</param>
	/// <param name="getColorFactor">A delegate that gets the color factor that will be applied to the borders and ship logo.</param>
	/// <param name="useShipLogoColorFactor">
	/// <b>false</b> if <paramref name="getColorFactor"/> should be used, <b>true</b> if the ship's own logo color factor should be used.
	/// </param>
	public ShipIconButton(GameRoot game, Ship ship, Func<Color> getColorFactor, bool useShipLogoColorFactor = true)
	{
		// Game and the color delegate are required, but ship may be null, so anything that draws
		// the ship has to allow for no ship being set yet.
		if (game == null) throw new ArgumentNullException(nameof(game));
		if (getColorFactor == null) throw new ArgumentNullException(nameof(getColorFactor));

		Game = game;
		this.Ship = ship;
		this._getColorFactor = getColorFactor;
		// This flag chooses between the ship's own logo color factor and the value from
		// _getColorFactor, and it defaults to the ship's own.
		this._useShipLogoColorFactor = useShipLogoColorFactor;

		// change all text renderers to be vertical bottom
		StateNormalTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
		// All four state renderers are set to bottom alignment so the caption stays at the bottom
		// when the button is highlighted, pressed or disabled, not only in its normal state.
		StateHighlightedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
		StatePressedTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
		StateDisabledTextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;

		// Add the renderer which renders the custom skin of the ship.
		Components.Insert(Components.IndexOf(StateNormalTextRenderer), new WidgetDelegatedRenderer(OnRender, StateNormalNineSlice));
	}
}
