/*
 * Builds a top-center toolbar for the galaxy map with a plot-course button and a cancel-jump
 * button. The plot-course button is a selectable item: selecting it through the game GUI's state
 * selection manager enters a MapFtlJumpState. The cancel button sends a networked input that
 * clears the destination. Before each input while the pane is active, OnBeforeInput decides which
 * of the two buttons shows, based on whether a destination is displayed. It also gates input on
 * map blocking and on whether the local player's ships have FTL drives.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Input;

namespace Garvetix.GalaxyMap.Gui;

/// <summary>
/// The GUI pane in galaxy map showing some map actions like cancel jumps, and plot course button.
/// </summary>
class MapGui : LayoutBox
{
	public GameRoot Game { get; }

	private readonly ImageListItem _ftlJumpBtn;
	private readonly Button _cancelJumpBtn;

	public MapGui(GameRoot game, GameGui gameGui)
	{
		if (game == null)
			throw new ArgumentNullException(nameof(game));
		Game = game;

		NineSlice.Flags = NineSliceFlags.HasCorners | NineSliceFlags.StretchHorizontalCenter | NineSliceFlags.Blurred;
		AnchorRect = AnchorPresets.TopCenter;
		Y = 0;

		// The pane starts inactive. Its visibility is left to the fader component added next.
		SelfActive = false;
		Components.Add(WidgetFader.ShowWhenMapDisplayed(game, true, true, new Vector2(0, -50), null));
		
		// The pane auto-shrinks on both axes with its anchor at (0.5, 0), so it shrinks around its
		// top center and stays centered under the TopCenter anchor.
		AutoSize.AutoWidthMode = AutoSizeMode.AutoShrink;
		AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
		AutoSize.Anchor = new Vector2(0.5f, 0);
		
		Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
		Children.BorderPadding = new(5);
		Children.WidgetPadding = new Vector2(5);

		_ftlJumpBtn = new ImageListItem(game.Rules.GameGui.FtlJumpIcon, WidgetRules.Instance.ToolButton);
		_ftlJumpBtn.Height = 50;
		_ftlJumpBtn.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrink;
		_ftlJumpBtn.AutoSize.WidthPadding = 20;
		_ftlJumpBtn.TextProvider = Strings.KeyString("GalaxyMap/PlotCourse");
		_ftlJumpBtn.ToolTips.TextProvider = Strings.KeyString("GalaxyMap/PlotCourseTip");
		_ftlJumpBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("GalaxyMap/CantPlotCourseTip");
		_ftlJumpBtn.Hotkey = Inputs.Game.MapFtlJump;
		
		// The image is fixed at 48x48 inside the 50-high button, whatever width the auto-shrink
		// and 20 padding give.
		_ftlJumpBtn.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.Fixed;
		_ftlJumpBtn.ImageRectController.InnerRectSize = new Vector2(48, 48);
		
		// Clicking the button again deselects it, and it is also deselected once deactivated, for
		// example when a destination appears and OnBeforeInput turns its SelfActive off.
		_ftlJumpBtn.SelectionController.EnableDeselect = true;
		_ftlJumpBtn.SelectionController.DeselectWhenDeactivated = true;
		_ftlJumpBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;

		// These handlers swap the icon shader as OnBeforeInput toggles SelfInputActive: the normal
		// icon shader while input is allowed, the disabled shader otherwise.
		_ftlJumpBtn.InputActivated += (a, b) => _ftlJumpBtn.ImageSprite.Shader = game.Rules.GameGui.FtlJumpIcon.Shader;
		_ftlJumpBtn.InputDeactivated += (a, b) => _ftlJumpBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;

		// This links the button to its selection state, so selecting the button enters
		// MapFtlJumpState.
		gameGui.SelectionStates.Add(_ftlJumpBtn, new MapFtlJumpState(game));
		
		AddChild(_ftlJumpBtn);
		
		_cancelJumpBtn = new Button(WidgetRules.Instance.BadButton);
		_cancelJumpBtn.Height = 50;
		_cancelJumpBtn.AutoSize.AutoWidthMode = AutoSizeMode.AutoShrink;
		_cancelJumpBtn.AutoSize.WidthPadding = 40;
		
		_cancelJumpBtn.TextProvider = Strings.KeyString("GalaxyMap/CancelJump");

		_cancelJumpBtn.Clicked += OnCancelJumpClicked;
		AddChild(_cancelJumpBtn);
		
		WidgetRules.AddBlur(this);
		this.BeforeInputWhileActive(OnBeforeInput);
	}
	
	private void OnBeforeInput(object? sender, EventArgs e)
	{
		// The whole pane, both buttons included, refuses input while map interaction is blocked.
		SelfInputActive = !Game.IsMapInteractionBlocked;
		_ftlJumpBtn.SelfActive = Game.DestinationMapNode.Displayed == null;
		// Also require the player to be witness with ships, as there are various issues with spectators (e.g. they
		// aren't aware about other player's movement in the instance). And this is way simpler.
		_ftlJumpBtn.SelfInputActive = Game.Sim.Ships.LocalPlayerSignificantShips
			.Any(s => s.Ftl.HasFtlDrives);
		// The two buttons are exclusive: plot course shows only with no displayed destination, and
		// cancel shows only with one.
		_cancelJumpBtn.SelfActive = Game.DestinationMapNode.Displayed != null;
	}

	private void OnCancelJumpClicked(object? sender, EventArgs e)
	{
		// The destination is not cleared locally. A null destination goes through the net
		// manager's input queue like any other multiplayer input.
		Game.NetManager.EnqueueInput(new MPSetDestinationMapNodeInput(null, false));
	}
}
