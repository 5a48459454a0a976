/*
 * Drives the ship-selection HUD: two cards that list selected ships or parts, a row of toolbox
 * buttons (build, paint, crew, resources) with a part-cancel button, and the toolboxes those
 * buttons open. Every frame, before input, OnUpdatingUIState decides what is shown from the map
 * display factor and from what the cards can display. It then stacks the button row above the
 * highest active card or toolbox and derives the codex bounds from the row's top. AddToolbox ties
 * each toggle button to its toolbox in both directions. All buttons share one selection manager,
 * so at most one toolbox is open at a time. Opening a toolbox records the camera zoom, and closing
 * it can restore that zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Gui.Build;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Paint;
using Garvetix.Game.Gui.Resources;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using static Halfling.App;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.ToolTips;
using Halfling.Input;
using Halfling.Timing;

namespace Garvetix.Game.Gui
{
	/// <summary>
	/// The register of buttons and toolboxes that gets shown when at least one ship is selected.
	/// Also contains its associated logic in <see cref="OnUpdatingUIState" />.
	/// </summary>
	internal class ShipGui : LayoutBox
	{
		public event EventHandler<EventArgs> ToolboxOpened;

		public event EventHandler<EventArgs> ToolboxClosed;
		public event ToolboxButtonsUpdater UpdatingToolboxButtons;


		public const float TWEEN_INTERVAL = 0.15f;
		public const float TWEEN_DISTANCE = 150f;

		#region Button style sources

		public static readonly ImageButton SHIP_UI_BUTTON;
		public static readonly ToggledImageButton SHIP_UI_MODE_BUTTON;
		public static readonly ImageButton SHIP_COMMAND_BUTTON;
		public static readonly ImageButton SHIP_POPOUT_BUTTON;
		public static readonly ImageListItem SHIP_COMMAND_SELECTABLE;
		public static readonly ToggledImageButton SHIP_COMMAND_SWITCH;

		/// <summary>
		/// Builds the shared style templates. Their SettingsCopied handlers attach per-widget
		/// behaviour to every widget that later copies settings from a template, because copying
		/// does not carry those event subscriptions over.
		/// </summary>
		static ShipGui()
		{
			SHIP_UI_BUTTON = new ImageButton();
			SHIP_UI_BUTTON.Size = new Vector2(50f, 50f);
			SHIP_UI_BUTTON.SettingsCopied += OnSettingsCopied;

			SHIP_UI_MODE_BUTTON = new ToggledImageButton();
			SHIP_UI_MODE_BUTTON.Size = new Vector2(50f, 50f);
			SHIP_UI_MODE_BUTTON.SettingsCopied += OnSettingsCopied;
			// On mode buttons, a close icon is added that is visible only while the button is
			// selected. The main icon is greyed with the disabled shader while selected, so the
			// open/close state reads at a glance.
			SHIP_UI_MODE_BUTTON.SettingsCopied += delegate(object sender, SettingsCopiedEventArgs args)
			{
				ToggledImageButton btn = (ToggledImageButton)args.DestWidget;
				WidgetSingleSprite closeButtonIcon = new WidgetSingleSprite(btn.StateNormalSelectedNineSlice, GameApp.Rules.Game.GameGui.CloseHudButtonIcon);
				btn.Components.Add(closeButtonIcon);

				btn.ComponentToggles[closeButtonIcon] = new SelectionStateToggle(btn.SelectionController, true);

				btn.Selected += delegate
				{
					btn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
				};
				btn.Deselected += delegate
				{
					btn.ImageSprite.Shader = null;
				};
			};

			SHIP_COMMAND_BUTTON = new ImageButton();
			SHIP_COMMAND_BUTTON.CopySettingsFrom(WidgetRules.Instance.FlatButton);
			SHIP_COMMAND_BUTTON.Size = new Vector2(50f, 50f);
			SHIP_COMMAND_BUTTON.SettingsCopied += OnSettingsCopied;

			SHIP_POPOUT_BUTTON = new ImageButton(WidgetRules.Instance.FlatPopoutButton);
			SHIP_POPOUT_BUTTON.Size = new Vector2(50f, 50f);
			SHIP_POPOUT_BUTTON.SettingsCopied += OnSettingsCopied;

			SHIP_COMMAND_SELECTABLE = new ImageListItem(WidgetRules.Instance.ToolButton);
			SHIP_COMMAND_SELECTABLE.Size = new Vector2(50f, 50f);
			SHIP_COMMAND_SELECTABLE.SettingsCopied += OnSettingsCopied;
			
			SHIP_COMMAND_SWITCH = new ToggledImageButton(WidgetRules.Instance.SwitchButton);
			SHIP_COMMAND_SWITCH.Size = new Vector2(50f, 50f);
			SHIP_COMMAND_SWITCH.SettingsCopied += OnSettingsCopied;
		}

		/// <summary>
		/// Makes a copied widget's icon use the disabled shader while its own input is off, and
		/// clears the shader when input comes back. The sprite is resolved once, at copy time. A
		/// destination that is neither an ImageButton nor an ImageListItem is cast to
		/// ToggledImageButton, so any other widget type throws InvalidCastException.
		/// </summary>
		internal static void OnSettingsCopied(object sender, SettingsCopiedEventArgs settingsCopiedEventArgs)
		{
			Widget destWidget = settingsCopiedEventArgs.DestWidget;
			WidgetSingleSprite sprite = (destWidget as ImageButton)?.ImageSprite ?? (destWidget as ImageListItem)?.ImageSprite ?? ((ToggledImageButton)destWidget).ImageSprite;
			settingsCopiedEventArgs.DestWidget.SelfInputDeactivated += delegate
			{
				sprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			settingsCopiedEventArgs.DestWidget.SelfInputActivated += delegate
			{
				sprite.Shader = null;
			};
		}

		#endregion


		/// <summary>
		/// Holds the screen area the codex may use. OnUpdatingUIState rewrites it every frame: the
		/// full scaled screen while this GUI is hidden, otherwise everything above the tool button
		/// row.
		/// </summary>
		private readonly SimpleRectProvider _codexBoundsProvider = new SimpleRectProvider(Rect.Zero);
		/// <summary>
		/// Gets the ScreenRect provider for bounds that should remain outside of this widget
		/// when this widget is active. (Used exclusively for codex bounds, for now.)
		/// </summary>
		public IRectProvider CodexBoundsProvider => _codexBoundsProvider;
		/// <summary>
		/// Shared by every toolbox button. MaxSelected 1 with DeselectPrevious means selecting a
		/// second button deselects the first, which closes the first toolbox through AddToolbox's
		/// handlers.
		/// </summary>
		private readonly SelectionManager _toolboxSelectionManager;
		private readonly LayoutBox _toolButtonsBox;
		/// <summary>
		/// Kept in registration order: build, paint, crew, resources, then any toolbox added later
		/// through AddToolbox. The open-toolbox queries and layout loops walk it in this order.
		/// </summary>
		private readonly List<IShipToolbox> _toolboxes = new List<IShipToolbox>(); //for uniform managing of toolboxes
		private readonly ImageButton _cancelBtn;
		private readonly WidgetSingleSprite _repairSprite;
		private readonly WidgetSingleSprite _constructionInProgressSprite;
		/// <summary>
		/// Set for the duration of a flash sequence so that overlapping FlashCancelButton calls do
		/// not interleave sprite swaps.
		/// </summary>
		private bool _isFlashingCancelBtn;
		/// <summary>
		/// The view's zoom as the last toolbox opened, which it goes back to as a toolbox closes while
		/// RestoreZoomOnToolboxExit is on.
		/// </summary>
		private float _zoomBeforeToolbox;
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public GameGuiRules Rules => Game.Rules.GameGui;

		/// <summary>
		/// Returns whether the user has a toolbox open.
		/// </summary>
		public bool HasOpenToolbox
		{
			get
			{
				// Checks SelfActive rather than IsActive, so a toolbox counts as open even when
				// this GUI itself is inactive.
				for (int c = 0; c < _toolboxes.Count; c++)
				{
					if (_toolboxes[c].SelfActive)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets the currently-open toolbox, if none is open, returns null.
		/// </summary>
		public IShipToolbox CurOpenToolbox
		{
			get
			{
				// Returns the first self-active toolbox in registration order. The shared
				// selection manager normally allows only one, but a toolbox set active directly
				// could make more than one true.
				for (int c = 0; c < _toolboxes.Count; c++)
				{
					if (_toolboxes[c].SelfActive)
						return _toolboxes[c];
				}
				return null;
			}
		}
		public bool? OverrideShowShipInteriors { get; set; } = null;
		public bool IsShowingShipInteriors
		{
			get
			{
				// A non-null override wins over the user setting. For example, false hides
				// interiors even when Settings.ShowInteriors is true.
				bool? overrider = OverrideShowShipInteriors;
				return overrider ?? Settings.ShowInteriors;
			}
		}

		/// <summary>
		/// Returns whether any of the toolboxes that change the appearance of the entire game screen are open.
		/// </summary>
		public bool HasOpenFullScreenToolbox => BuildToolbox.SelfActive || PaintToolbox.SelfActive || CrewToolbox.SelfActive || ResourcesToolbox.SelfActive;
		
		
		public ToggledImageButton BuildButton { get; }
		public ToggledImageButton PaintButton { get; }
		public ToggledImageButton CrewButton { get; }
		public ToggledImageButton ResourcesButton { get; }
		public BuildToolbox BuildToolbox { get; }
		public PaintToolbox PaintToolbox { get; }
		public CrewToolbox CrewToolbox { get; }
		public ResourcesToolbox ResourcesToolbox { get; }
		public ShipsCard ShipsCard { get; }
		public PartsCard PartsCard { get; }


		public ShipGui(GameRoot game, GameGui gameGui)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));
			if (gameGui == null) throw new ArgumentNullException(nameof(gameGui));
		
			// Starts inactive with no input blocking of its own. OnUpdatingUIState switches it on
			// once there is something to show.
			Name = nameof(ShipGui);
			NineSlice.Flags = NineSliceFlags.None;
			AnchorRect = AnchorPresets.Fill;
			InputBlockMode = InputBlockMode.None;
			SelfActive = false;
			RenderSettings.PerformanceMode = RenderPerformanceMode.NoScissor;

			Components.Add(
				WidgetFader.ShowWhenMapHidden(game, false, true, new Vector2(0f, 200f))
			);
			// Both cards get the same bounds: the game GUI's scaled bounds passed through the
			// given offsets.
			IRectProvider shipCardBounds = new OffsetRectProvider(gameGui.ScaledBoundsProvider, 0f, 0f, -200f, 0f);
			ShipsCard = new ShipsCard(Game, gameGui, shipCardBounds);
			ShipsCard.SelfActive = false;
			AddChild(ShipsCard);
			// Each widget added to IndicatorBlockers is registered with the game GUI under that
			// list. The same is done for the cancel button, every toolbox button and every
			// toolbox's primary widget.
			gameGui.IndicatorBlockers.Add(ShipsCard);

			PartsCard = new PartsCard(Game, gameGui, shipCardBounds);
			PartsCard.SelfActive = false;
			AddChild(PartsCard);
			gameGui.IndicatorBlockers.Add(PartsCard);

			//toolbox management is shared across all of the below
			_toolboxSelectionManager = new SelectionManager
			{
				MinSelected = 0,
				MaxSelected = 1,
				MaxSelectedMode = MaxSelectedMode.DeselectPrevious
			};
			//the buttons to access build, paint, crew and resources
			_toolButtonsBox = new LayoutBox
			{
				Height = 70f,
				NineSlice = { Flags = NineSliceFlags.None },
				InputBlockMode = InputBlockMode.BlocksInputFromChildren,
				AnchorRect = AnchorPresets.BottomLeft,
				AutoSize = { AutoWidthMode = AutoSizeMode.Shrink },
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal,
					BorderPadding = new Borders(15f, 10f, 10f, 10f),
					WidgetPadding = new Vector2(10f, 10f)
				},
				ToolTipDisplay = gameGui.ToolTipLabelAbove
			};
			//reuse animated slide in/out
			WidgetRules.AddWidgetLocationTweens(_toolButtonsBox, 0.1f);
			// The row's vertical position is not left to anchoring alone. OnUpdatingUIState
			// overwrites its Y every frame so it sits above the active cards and toolboxes.
			AddChild(_toolButtonsBox);
			
			//cancel command arrows, to the left of the rest of the buttons
			_cancelBtn = new ImageButton(Rules.CancelPartSelectionIcon, SHIP_UI_BUTTON);
			// All four visual states get BlockInputOnTransparent so the button's input behaves the
			// same in every state.
			_cancelBtn.StateNormalNineSlice.Flags = NineSliceFlags.BlockInputOnTransparent;
			_cancelBtn.StateHighlightedNineSlice.Flags = NineSliceFlags.BlockInputOnTransparent;
			_cancelBtn.StatePressedNineSlice.Flags = NineSliceFlags.BlockInputOnTransparent;
			_cancelBtn.StateDisabledNineSlice.Flags = NineSliceFlags.BlockInputOnTransparent;
			_cancelBtn.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.KeepOriginalSizeCentered;
			_cancelBtn.ImageSprite.ScaleMode = SpriteScaleMode.Stretch;
			_cancelBtn.ToolTips.TextProvider = Strings.KeyString("Hud/CancelPartSelectTip");
			_cancelBtn.Clicked += OnCancelClicked;
			// Added before the toolbox buttons, so in the left-to-right tiling it comes first.
			_toolButtonsBox.AddChild(_cancelBtn);
			gameGui.IndicatorBlockers.Add(_cancelBtn);

			//buttons for each toolbox
			BuildButton = new ToggledImageButton(Rules.Build.EditShipToolIcon, SHIP_UI_MODE_BUTTON);
			BuildButton.ToolTips.TextProvider = Strings.KeyString("Hud/BuildTip");
			BuildButton.InputStateController.Hotkey = Inputs.Design.BuildOpen;
			// Swaps the build hotkey between its open and close bindings as the button toggles, so
			// the key that closes the toolbox can differ from the key that opens it.
			BuildButton.Selected += delegate
			{
				BuildButton.InputStateController.Hotkey = Inputs.Design.BuildClose;
			};
			BuildButton.Deselected += delegate
			{
				BuildButton.InputStateController.Hotkey = Inputs.Design.BuildOpen;
			};
			BuildToolbox = new BuildToolbox(game, gameGui);
			AddToolbox(gameGui, BuildButton, BuildToolbox);
			// Overlay that OnUpdatingUIState shows instead of the normal build icon when the
			// single selected ship can be repaired. It pulses normally and is greyed while the
			// build toolbox is open or while the button's input is off.
			_repairSprite = new WidgetSingleSprite(BuildButton.ImageSprite.RectProvider, Rules.Build.RepairToolSprite);
			_repairSprite.SelfActive = false;
			_repairSprite.Shader = WidgetRules.Instance.PulsingIconShader;
			BuildButton.Selected += delegate
			{
				_repairSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			BuildButton.SelfInputDeactivated += delegate
			{
				_repairSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			BuildButton.Deselected += delegate
			{
				_repairSprite.Shader = WidgetRules.Instance.PulsingIconShader;
			};
			BuildButton.SelfInputActivated += delegate
			{
				_repairSprite.Shader = WidgetRules.Instance.PulsingIconShader;
			};
			BuildButton.Components.Insert(BuildButton.Components.IndexOf(BuildButton.ImageSprite) + 1, _repairSprite);

			// Also inserted directly after ImageSprite, and inserted after the repair sprite, so
			// it ends up between ImageSprite and the repair sprite in component order.
			_constructionInProgressSprite = new WidgetSingleSprite(BuildButton.ImageSprite.RectProvider, Rules.Build.ConstructionInProgressSprite);
			_constructionInProgressSprite.SelfActive = false;
			BuildButton.Components.Insert(BuildButton.Components.IndexOf(BuildButton.ImageSprite) + 1, _constructionInProgressSprite);

			PaintButton = new ToggledImageButton(Rules.Paint.PaintShipToolIcon, SHIP_UI_MODE_BUTTON);
			PaintButton.ToolTips.TextProvider = Strings.KeyString("Hud/PaintTip");
			PaintButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip");
			PaintButton.InputStateController.Hotkey = Inputs.Design.PaintOpenClose;
			PaintToolbox = new PaintToolbox(game, gameGui);
			AddToolbox(gameGui, PaintButton, PaintToolbox);

			CrewButton = new ToggledImageButton(Rules.Crew.ToolIcon, SHIP_UI_MODE_BUTTON);
			CrewButton.ToolTips.TextProvider = Strings.KeyString("Hud/CrewTip");
			CrewButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip");
			CrewButton.InputStateController.Hotkey = Inputs.Crew.OpenClose;
			CrewToolbox = new CrewToolbox(game, gameGui);
			AddToolbox(gameGui, CrewButton, CrewToolbox);

			ResourcesButton = new ToggledImageButton(Rules.Resources.ToolIcon, SHIP_UI_MODE_BUTTON);
			ResourcesButton.ToolTips.TextProvider = Strings.KeyString("Hud/ResourcesTip");
			ResourcesButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip");
			ResourcesButton.InputStateController.Hotkey = Inputs.Resources.OpenClose;
			ResourcesToolbox = new ResourcesToolbox(game, gameGui);
			AddToolbox(gameGui, ResourcesButton, ResourcesToolbox);



			// The whole per-frame state update runs from this single subscription.
			BeforeFrameInput += OnUpdatingUIState;
		}

		/// <summary>
		/// Wires a toolbox to its button. Button selection opens the toolbox, deselection asks the
		/// toolbox to close, and the toolbox's own activation changes are mirrored back onto the
		/// button. The toolbox is parented to this GUI and joins _toolboxes, so HasOpenToolbox,
		/// CloseOpenToolboxes, AdjustViewingRect and the layout pass pick it up.
		/// </summary>
		public void AddToolbox<TToolbox>(GameGui gui, ToggledImageButton btn, TToolbox toolbox)
			where TToolbox : Widget, IShipToolbox
		{
			if (gui == null) throw new ArgumentNullException(nameof(gui));
			if (btn == null) throw new ArgumentNullException(nameof(btn));
			if (toolbox == null) throw new ArgumentNullException(nameof(toolbox));

			btn.SelectionController.EnableDeselect = true;
			btn.SelectionController.SelectionManager = _toolboxSelectionManager;
			// Registered before the delegates below, so OnToolboxOpened runs before the toolbox is
			// activated. OnToolboxClosed runs on every deselect, whatever RequestClose later
			// answers.
			btn.Selected += OnToolboxOpened;
			btn.Deselected += OnToolboxClosed;
			_toolButtonsBox.Children.Add(btn);
			gui.IndicatorBlockers.Add(btn);

			AddChild(toolbox);
			gui.IndicatorBlockers.Add(toolbox.PrimaryWidget);
			_toolboxes.Add(toolbox);
			
			//sync state
			toolbox.SelfActivated += delegate
			{
				btn.IsSelected = true;
			};
			toolbox.SelfDeactivated += delegate
			{
				btn.IsSelected = false;
			};
			
			//request when clicked
			btn.Selected += delegate
			{
				toolbox.SelfActive = true;
			};

			// Closing is asynchronous. The toolbox is deactivated in both outcomes. When close was
			// refused and the single selected ship belongs to this simulation, the button is
			// reselected, and through the Selected handler above that reactivates the toolbox and
			// fires OnToolboxOpened again.
			btn.Deselected += async delegate
			{
				bool canClose = await toolbox.RequestClose();
				if (canClose)
				{
					toolbox.SelfActive = false;
				}
				else
				{
					toolbox.SelfActive = false;
					
					if (Sim.PlayerInput.GetSingleSelectedShip()?.Sim == Sim)
						btn.IsSelected = true; //keep this toolbox open
				}
			};
		}

		/// <summary>
		/// With force, every active toolbox is switched off directly, which skips RequestClose, and
		/// the result tells whether any was open. Without force, the shared selection is cleared so
		/// the open button goes through the normal RequestClose path. In that case true only means
		/// a button was selected, not that the toolbox really closed.
		/// </summary>
		public bool CloseOpenToolboxes(bool force = false)
		{
			if (force)
			{
				bool closed = false;
				foreach (IShipToolbox toolbox in _toolboxes)
				{
					if (toolbox.SelfActive)
					{
						closed = true;
						toolbox.SelfActive = false;
					}
				}
				return closed;
			}
			
				//try closing only the currently open toolbox
			if (_toolboxSelectionManager.SelectedCount > 0)
			{
				_toolboxSelectionManager.ClearSelected();
				return true;
			}
			return false;
		}
		
		public void AdjustViewingRect(ref Rect viewRect)
		{
			// Each active toolbox gets the rect in turn, in registration order, so later toolboxes
			// see earlier toolboxes' changes. IsActive also requires this GUI to be active.
			for (int c = 0; c < _toolboxes.Count; c++)
			{
				IShipToolbox toolbox = _toolboxes[c];
				if (toolbox.IsActive)
				{
					toolbox.AdjustViewingRect(ref viewRect); //only if the toolbox is active might it change the view
				}
			}
		}

		/// <summary>
		/// The error sound plays on every call, but the flash runs only when no flash is in
		/// progress. Each cycle shows the error sprite for one interval and then the normal icon
		/// for one interval. With a count of 3 and an interval of 0.1 s, the flash lasts 0.6 s and
		/// ends on the normal icon.
		/// </summary>
		public async void FlashCancelButton()
		{
			Game.Gui.PlayErrorSound();
			
			if (!_isFlashingCancelBtn)
			{
				_isFlashingCancelBtn = true;
				for (int c = 0; c < Rules.ErrorFlashCount; c++)
				{
					_cancelBtn.ImageSprite.CopySpriteFrom(Rules.ErrorFlashSprite);

					await App.Clock.UntilElapsed(Rules.ErrorFlashInterval);
					_cancelBtn.ImageSprite.CopySpriteFrom(Rules.CancelPartSelectionIcon);

					await App.Clock.UntilElapsed(Rules.ErrorFlashInterval);
				}

				_isFlashingCancelBtn = false;
			}
		}
		
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// The minimap is suppressed while a toolbox that hides the ship card is open and fully
			// faded in (alpha at 1). During that toolbox's fade the minimap stays available.
			bool canActivate = true;
			for (int c = 0; c < _toolboxes.Count; c++)
			{
				IShipToolbox toolbox = _toolboxes[c];
				if (!toolbox.ShowShipCardWhenVisible && toolbox.SelfActive && toolbox.RenderSettings.ColorScale.A >= 1f)
				{
					canActivate = false;
					break;
				}
			}
			// Also kept off while the minimap's own alpha is 0, so a fully faded-out minimap is
			// deactivated.
			Game.Gui.Minimap.SelfActive = canActivate && Game.Gui.Minimap.RenderSettings.ColorScale.A > 0f;

			bool hasShipsToSelect = ShipsCard.HasShipsToDisplay();
			bool hasPartsToSelect = PartsCard.HasPartsToDisplay();
			bool hasAnyControlThings = hasShipsToSelect || hasPartsToSelect;
			//final activation status
			SelfActive = Game.MapDisplayFactor < 1f && hasAnyControlThings;
			if (!SelfActive)
			{
				_codexBoundsProvider.ScreenRect = Game.Gui.ScaledBoundsProvider.ScreenRect;
				ShipsCard.DirectControlEnabled = false;
				CloseOpenToolboxes(false);
				return; //don't do anything if no ships are available or can be deemed selected
			}

			Ship singleSelectedShip = Sim.PlayerInput.GetSingleSelectedShip();
			// Parts take priority. While any parts are selected the parts card is shown, and the
			// ships card only appears when there are ships and no parts. Both need canActivate.
			bool subordinateToolsActive = canActivate && hasPartsToSelect;
			bool mainToolsActive = canActivate && !subordinateToolsActive && hasShipsToSelect;

			bool wasShipsCardActive = ShipsCard.SelfActive;
			bool wasPartsCardActive = PartsCard.SelfActive;
			//transitioning between shipscard and partscard
			if (wasShipsCardActive && subordinateToolsActive)
			{
				TransitionActiveOffLeft();
			}
			else if (wasPartsCardActive && mainToolsActive)
			{
				TransitionActiveOffRight();
			}
			ShipsCard.SelfActive = mainToolsActive;
			// Cards are at least as wide as the button row minus 20, and never narrower than 230.
			// A row 300 wide gives 280, and a row 200 wide gives 230.
			ShipsCard.AutoSize.MinWidth = Mathx.Max(230f, _toolButtonsBox.AutoSize.DesiredScreenWidth - 20f);
			PartsCard.SelfActive = subordinateToolsActive;
			PartsCard.AutoSize.MinWidth = Mathx.Max(230f, _toolButtonsBox.AutoSize.DesiredScreenWidth - 20f);

			//player can only open ship parts GUI if at least one ship and no parts are selected
			bool hasPartButtons = hasShipsToSelect && !hasPartsToSelect
				                              && Sim.PlayerInput.SelectedCommandableShips.Any();
			BuildButton.SelfActive = hasPartButtons;
			// Build needs exactly one selected ship, plus legal construction, the force-blueprints
			// input, the prefer-blueprint setting, or the build toolbox already being open. The
			// last case keeps the button usable for closing it.
			BuildButton.SelfInputActive = singleSelectedShip != null
				&& (singleSelectedShip.IsConstructionLegal || Inputs.Design.ForceBlueprints || Settings.PreferBlueprintMode || BuildToolbox.SelfActive);
			if (BuildButton.SelfActive)
			{
				// Input is only off with no single ship or with illegal construction and no
				// override, so these two branches cover every disabled case.
				if (!BuildButton.SelfInputActive)
				{
					if (singleSelectedShip == null)
					{
						BuildButton.ToolTips.InputDisabledText = Strings.GetText("Hud/SelectSingleShip");
					}
					else if (!singleSelectedShip.IsConstructionLegal)
					{
						BuildButton.ToolTips.InputDisabledText =
							Sim.Mode.GetConstructionIllegalityText(singleSelectedShip).Text;
					}
				}

				// Repair replaces the build icon only for a single legal ship that needs repairs,
				// and never while blueprints are forced. The construction marker shows only while
				// the build toolbox is closed and the ship has optional construction queued.
				bool canRepair = !Inputs.Design.ForceBlueprints && singleSelectedShip != null && singleSelectedShip.NeedsRepairs && singleSelectedShip.IsConstructionLegal;
				BuildButton.ImageSprite.SelfActive = !canRepair;
				_repairSprite.SelfActive = canRepair;
				_constructionInProgressSprite.SelfActive = !BuildButton.IsSelected && singleSelectedShip?.OptionalConstructionManager?.HasAnyQueued == true;
			}

			//painting requires the same, but it can't be overridden with a key
			PaintButton.SelfActive = hasPartButtons;
			PaintButton.SelfInputActive = singleSelectedShip != null;
			
			//player can only open crew GUI if at least one ship and no parts are selected
			CrewButton.SelfActive = hasPartButtons;
			CrewButton.SelfInputActive = singleSelectedShip != null && (singleSelectedShip.Commands.CanExecuteCrewCommandsFromLocalPlayer || singleSelectedShip.IsConstructionLegal);
			
			//player can only open resources GUI if at least one ship and no parts are selected
			ResourcesButton.SelfActive = hasPartButtons;
			ResourcesButton.SelfInputActive = singleSelectedShip != null && (singleSelectedShip.Commands.CanExecuteCrewCommandsFromLocalPlayer || singleSelectedShip.IsConstructionLegal);

			// Lets subscribers adjust their own toolbox buttons from the same selection data,
			// after the built-in buttons are set.
			UpdatingToolboxButtons?.Invoke(singleSelectedShip, hasPartButtons);

			//cancels displayed with additional selection of parts
			_cancelBtn.SelfActive = subordinateToolsActive;

			//bounds determination for anything that might render under it
			float bottom = Children.ClientScreenRect.Bottom;
			if (ShipsCard.IsActive)
			{
				bottom = Mathx.Min(bottom, ShipsCard.ScreenRect.Top);
			}
			if (PartsCard.IsActive)
			{
				bottom = Mathx.Min(bottom, PartsCard.ScreenRect.Top);
			}
			for (int c = 0; c < _toolboxes.Count; c++)
			{
				IShipToolbox toolbox = _toolboxes[c];
				if (toolbox.IsActive)
				{
					bottom = Mathx.Min(bottom, toolbox.PrimaryWidget.ScreenRect.Top);
				}
			}
			
			Rect rect = _toolButtonsBox.ScreenRect;
			rect.Y = bottom - _toolButtonsBox.Height;
			_toolButtonsBox.ScreenRect = rect;

			//set bounds for codex window based on highest button
			Rect viewRect = Game.Gui.ScaledBoundsProvider.ScreenRect;
			viewRect.Bottom = rect.Top;
			_codexBoundsProvider.ScreenRect = viewRect;
			
			if (wasShipsCardActive && subordinateToolsActive)
			{
				TransitionActiveOnRight();
			}
			else if (wasPartsCardActive && mainToolsActive)
			{
				TransitionActiveOnLeft();
			}
		}

		/// <summary>
		/// Fades the current widgets out while sliding them TWEEN_DISTANCE to the right. The Left
		/// variant slides them 150 the other way.
		/// </summary>
		private void TransitionActiveOffRight()
		{
			foreach (Widget w in GetActiveWidgetsToTransition())
			{
				w.Animator.TweenColorTo(Color.TransparentWhite, TWEEN_INTERVAL);
				w.Animator.TweenOffsetTo(new Vector2(TWEEN_DISTANCE, 0f), TWEEN_INTERVAL, null, true, DimensionMask.XY);
			}
		}

		private void TransitionActiveOffLeft()
		{
			foreach (Widget w in GetActiveWidgetsToTransition())
			{
				w.Animator.TweenColorTo(Color.TransparentWhite, TWEEN_INTERVAL);
				w.Animator.TweenOffsetTo(new Vector2(-150f, 0f), TWEEN_INTERVAL, null, true, DimensionMask.XY);
			}
		}

		/// <summary>
		/// The On variants tween from a transparent, offset state back to the widget's normal color
		/// and position, entering from the side the matching Off variant leaves toward.
		/// </summary>
		private void TransitionActiveOnRight()
		{
			foreach (Widget w in GetActiveWidgetsToTransition())
			{
				w.Animator.TweenColorFrom(Color.TransparentWhite, TWEEN_INTERVAL, null, false);
				w.Animator.TweenOffsetFrom(new Vector2(TWEEN_DISTANCE, 0f), TWEEN_INTERVAL, null, false, DimensionMask.XY);
			}
		}

		private void TransitionActiveOnLeft()
		{
			foreach (Widget w in GetActiveWidgetsToTransition())
			{
				w.Animator.TweenColorFrom(Color.TransparentWhite, TWEEN_INTERVAL, null, false);
				w.Animator.TweenOffsetFrom(new Vector2(-150f, 0f), TWEEN_INTERVAL, null, false, DimensionMask.XY);
			}
		}

		/// <summary>
		/// Yields whichever cards and row children are self-active at the moment of the call. That
		/// is why OnUpdatingUIState calls the Off and On transitions before and after changing the
		/// active flags.
		/// </summary>
		private IEnumerable<Widget> GetActiveWidgetsToTransition()
		{
			if (ShipsCard.SelfActive) yield return ShipsCard;
			if (PartsCard.SelfActive) yield return PartsCard;
			foreach (Widget btn in _toolButtonsBox.Children)
			{
				if (btn.SelfActive)
					yield return btn;
			}
		}

		private void OnCancelClicked(object sender, EventArgs e)
		{
			Sim.PlayerInput.ClearSelectedParts();
		}

		/// <summary>
		/// Clearing the game GUI's state selection closes whatever it had selected when a toolbox
		/// opens. The saved target zoom is what OnToolboxClosed restores.
		/// </summary>
		private void OnToolboxOpened(object sender, EventArgs e)
		{
			Game.Gui.StateSelectionManager.ClearSelected();
			_zoomBeforeToolbox = Sim.Camera.ViewController.FRTargetZoomScale;

			ToolboxOpened?.Invoke(this, EventArgs.Empty);
		}

		private void OnToolboxClosed(object sender, EventArgs e)
		{
			// Restores the zoom saved by the most recent open, so changes made while the toolbox
			// was open are dropped when the setting is on.
			if (Settings.RestoreZoomOnToolboxExit)
				Sim.Camera.ViewController.FRTargetZoomScale = _zoomBeforeToolbox;
			ToolboxClosed?.Invoke(this, EventArgs.Empty);
		}
	}
}
