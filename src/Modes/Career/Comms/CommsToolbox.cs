/*
 * Builds the career comms window, which lists the ships the selected ship can hail and starts
 * hails either from the list or from the world. Opening the window captures the selected ship,
 * selects the hidden list item that makes CommsState the current selection state, and hooks a
 * per-frame update. That update closes the window when the selection or command rights change;
 * otherwise it keeps one CallShipItem row for each callable ship in the comms circle. DoShipCall
 * runs one hail at a time through TryShipCall, and _isCalling feeds both the row buttons' enabled
 * state and CommsState's target override.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Halfling.Timing;
using JetBrains.Annotations;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using static System.Math;
using Halfling.Gui.Components.Input;

namespace Garvetix.Modes.Career.Comms
{
	internal class CommsToolbox : WindowBox, IShipToolbox
	{
		public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;


		Widget IShipToolbox.PrimaryWidget => this;
		bool IShipToolbox.ShowShipCardWhenVisible => true;

		private Ship _ship;
		/// <summary>
		/// Holds the ship being hailed while TryShipCall awaits, and is null when idle. While set,
		/// it blocks new calls, disables the hail buttons and pins CommsState's target.
		/// </summary>
		private Ship _isCalling;

		private readonly Label _noShipsLbl;
		private readonly ListItem _commsStateItem;
		private readonly CommsState _commsState;

		/// <summary>
		/// Row lookup by ship, kept in step with Children by the per-frame update and cleared along
		/// with it when rendering stops.
		/// </summary>
		private readonly Dictionary<Ship, CallShipItem> _shipItems = new Dictionary<Ship, CallShipItem>();

		public CommsToolbox(GameRoot game) : base(WidgetRules.Instance.FixedWindowBox)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));

			Game = game;

			TitleTextProvider = Strings.KeyString("CommsBox/Title");

			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			Height = 214;
			// Y is derived from Height: -129 - 214 = -343, which keeps Y + Height at -129 if
			// Height changes.
			Y = -129 - Height;
			Width = 450;

			ResizeController.SelfActive = false;
			DragController.SelfActive = false;

			ScrollBarController.ShowVertical = ScrollBarShowMode.SizeBased;
			ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;

			RaiseController.SelfActive = false;

			CloseButton.Hotkey = Inputs.Comms.OpenClose;
			base.SelfActive = false;

			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(10);
			ChildMask.CopySettingsFrom(WidgetRules.Instance.MaskedLayoutBox.ChildMask);

			TitleBox.DockedChildren.BorderPadding = new Borders(2, 0, 2, 0);

			_noShipsLbl = new Label();
			_noShipsLbl.TextProvider = Strings.KeyString("CommsBox/NoShips");
			_noShipsLbl.AnchorRect = AnchorPresets.Fill;
			_noShipsLbl.SelfActive = false;
			DockedChildren.Add(_noShipsLbl);

			RenderSettings.TransformAnchor = new Vector2(0, 1f);

			// Fades the box and squashes it vertically over 0.1 s when it opens or closes. The
			// influencers are weighted by 1 - weightFunc, so at full weight the box is drawn
			// unchanged.
			Triggers.Add(new WidgetSelfActiveTweenTrigger(
				             (widget, weightFunc) =>
				             {
					             widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
						                                                              new InfluencerWeightFunc(() =>
						                                                                      1 - weightFunc()),
						                                                              true, ColorChannelMask.All));
					             widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Vector2(1, 0),
						                                                              new InfluencerWeightFunc(() =>
						                                                                      1 - weightFunc()),
						                                                              true, DimensionMask.BothAxes));
				             }) { InTime = 0.1f, OutTime = 0.1f, DontAnimateAtFull = true });

			// This hidden list item ties the window to the GUI's state selection. Selecting it
			// makes _commsState the active state, and if something else deselects it, the next
			// update closes the window.
			_commsStateItem = new ListItem();
			_commsStateItem.SelectionController.SelectionManager = game.Gui.StateSelectionManager;
			_commsState = new CommsState(this);
			game.Gui.SelectionStates[_commsStateItem] = _commsState;

			Triggers.Add(new WidgetActivatedTrigger(_ => Halfling.App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface)));
			Triggers.Add(new WidgetDeactivatedTrigger(_ => Halfling.App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface)));

			WidgetRules.AddBlur(this);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
			RenderingDeactivated += OnRenderingDeactivated;
		}

		/// <summary>
		/// Starts a hail from _ship to callee. It returns at once if a call is already pending or a
		/// comm window for callee is open. The window closes only when TryShipCall reports success,
		/// and _isCalling is cleared after the await either way.
		/// </summary>
		public async void DoShipCall(Ship callee)
		{
			if (callee == null) throw new ArgumentNullException(nameof(callee));
			if (_isCalling != null)
				return;
			if (CommWindow.IsCommWindowOpen(callee))
				return;

			_isCalling = callee;
			if (await SimMode.TryShipCall(_ship, callee))
				SelfActive = false;
			_isCalling = null;
		}

		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip();

			_commsStateItem.IsSelected = true;
			BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			_commsStateItem.IsSelected = false;
			BeforeFrameInput -= OnUpdatingUIState;
			_ship = null;
		}

		/// <summary>
		/// Drops the rows once the box stops rendering, so the next opening rebuilds them for the
		/// new caller.
		/// </summary>
		private void OnRenderingDeactivated(object sender, EventArgs e)
		{
			Children.Clear();
			_shipItems.Clear();
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// Closes the window when the selected ship has changed, can no longer take crew
			// commands from the local player, or another selection state has taken over.
			if (Sim.PlayerInput.GetSingleSelectedShip() != _ship ||
			    !_ship.Commands.CanExecuteCrewCommandsFromLocalPlayer || !_commsStateItem.IsSelected)
			{
				OnCloseClicked(null, null);
				return;
			}

			using (TempList<Ship> callableShips = TempList<Ship>.Alloc())
			{
				GetCallableShips(callableShips);
				// Sorts largest bounding radius first. This sets the order in which missing rows
				// are created and added; existing rows keep their place.
				callableShips.Sort((s1, s2) => s2.WorldBoundingRadius.CompareTo(s1.WorldBoundingRadius));

				// Walks backwards so RemoveAt does not shift rows still to be visited. The cast
				// holds because this class adds only CallShipItem rows to Children; the no-ships
				// label lives in DockedChildren.
				for (int i = Children.Count - 1; i >= 0; i--)
				{
					var item = (CallShipItem)Children[i];
					if (!callableShips.Contains(item.Ship))
					{
						Children.RemoveAt(i);
						_shipItems.Remove(item.Ship);
					}
				}

				foreach (Ship callee in callableShips)
				{
					if (!_shipItems.TryGetValue(callee, out CallShipItem item))
					{
						item = new CallShipItem(this, callee);
						AddChild(item);
						_shipItems.Add(callee, item);
					}

					item.Update();
				}

				_noShipsLbl.SelfActive = Children.Count == 0;

				// Reapplied every frame because DrawUnderlay clears the override, so the link
				// stays on the callee until the call resolves.
				if (_isCalling != null)
					_commsState.OverrideTargetShip = _isCalling;
			}
		}

		private void GetCallableShips(List<Ship> callableShips)
		{
			// The candidates are ships that intersect the caller's comms circle and that
			// CanShipCallShip accepts.
			Circle radius = _ship.Sensors.DetWorldCommsCircle;

			Sim.Ships.DetFindIntersectingWith(radius, callableShips, false, false,
			                                  callee => SimMode.CanShipCallShip(_ship, callee));
		}


		#region Inner

		/// <summary>
		/// One row for each callable ship: an icon button that focuses the camera, name, IFF and
		/// distance labels, and a hail button. Update refreshes the texts and the button state each
		/// frame.
		/// </summary>
		private class CallShipItem : SimpleBox
		{
			public Ship Ship { get; }

			private readonly CommsToolbox _toolbox;

			private readonly ImageButton _callBtn;
			private readonly Label _name;
			private readonly Label _iff;
			private readonly Label _distance;

			public CallShipItem(CommsToolbox toolbox, Ship ship)
			{
				if (toolbox == null) throw new ArgumentNullException(nameof(toolbox));
				if (ship == null) throw new ArgumentNullException(nameof(ship));

				_toolbox = toolbox;

				Ship = ship;
				Height = 40;
				NineSlice.Flags = default;

				var logo = new ShipIconButton(toolbox.Game, ship, () => toolbox.Game.Mode.GetShipIndicatorColor(ship));

				logo.Rect = new Rect(0, 0, Height, Height);
				logo.StateNormalNineSlice.Flags = default;
				logo.StateHighlightedNineSlice.Flags = default;
				logo.StatePressedNineSlice.Flags = default;
				logo.StateDisabledNineSlice.Flags = default;

				logo.Clicked += OnLogoClicked;
				logo.ConfigureAltClick(Inputs.General.UIFocusClick, OnLogoClicked);
				AddChild(logo);

				_name = new Label();
				_name.TextRenderer.FontSize = 20;
				_name.TextRenderer.HAlignment = HAlignment.Left;
				_name.TextRenderer.VAlignment = VAlignment.Bottom;
				_name.TextRenderer.FontStyle = FontStyle.Bold;
				_name.TextRenderer.OversizeMode = OversizeMode.AutoFit;
				_name.AnchorRect = new Rect(0, 0, 1, 0.5f);
				_name.Y = 1;
				// The labels span from just right of the square icon (40 + 10 = 50) to 140 short
				// of the right edge, where the hail button sits. The name fills the top half; IFF
				// and distance share the bottom half, aligned left and right.
				_name.Left = Height + 10;
				_name.Right = -140;
				AddChild(_name);

				_iff = new Label();
				_iff.TextRenderer.FontSize = 14;
				_iff.TextRenderer.HAlignment = HAlignment.Left;
				_iff.TextRenderer.VAlignment = VAlignment.Top;
				_iff.TextRenderer.XmlFormatting = true;
				_iff.TextRenderer.OversizeMode = OversizeMode.Grow;
				_iff.AnchorRect = new Rect(0, 0.5f, 1, 0.5f);
				_iff.Y = 1;
				_iff.Left = Height + 10;
				_iff.Right = -140;
				AddChild(_iff);

				_distance = new Label();
				_distance.TextRenderer.FontSize = 14;
				_distance.TextRenderer.HAlignment = HAlignment.Right;
				_distance.TextRenderer.VAlignment = VAlignment.Top;
				_distance.TextRenderer.OversizeMode = OversizeMode.Grow;
				_distance.AnchorRect = new Rect(0, 0.5f, 1, 0.5f);
				_distance.Y = 1;
				_distance.Left = Height + 10;
				_distance.Right = -140;
				AddChild(_distance);

				_callBtn = new ImageButton(_toolbox.Rules.HailIcon);
				_callBtn.TextProvider = Strings.KeyString("CommsBox/Hail");
				_callBtn.AnchorRect = AnchorPresets.RightStretch;
				_callBtn.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
				_callBtn.AutoSize.Anchor = new Vector2(1, 0);
				// The button sizes itself to its text plus 20, never narrower than 100, and stays
				// anchored to the right edge.
				_callBtn.AutoSize.MinWidth = 100;
				_callBtn.AutoSize.WidthPadding = 20;
				_callBtn.ImageRectController.InnerRectSize = new Vector2(24, 24);
				_callBtn.ImageRectController.InnerRectMode = InnerRectMode.AlwaysCenter;
				_callBtn.ImageRectController.BorderPadding = new Borders(5, 0, 0, 0);
				_callBtn.ImageRectController.RemainderPadding = new Borders(-5, 0, 0, 0);
				_callBtn.ImageSprite.ScaleMode = SpriteScaleMode.UniformMax;
				_callBtn.Clicked += OnCallClicked;
				_callBtn.MouseEntered += OnMouseOver;
				_callBtn.MouseStayed += OnMouseOver;
				AddChild(_callBtn);

				WidgetRules.AddWidgetLocationTweens(this);
			}

			public void Update()
			{
				_name.Text = Ship.Metadata.PlainShipName;

				// Enemy status is checked before own-ship and ally, so a ship that matches several
				// of these gets the first label in that order.
				if (Ship.IsEnemiesWithLocalPlayer)
					_iff.TextProvider = Strings.KeyString("CommsBox/IffEnemy");
				else if (Ship.IsLocalPlayerShip)
					_iff.TextProvider = Strings.KeyString("CommsBox/IffPlayer");
				else if (Ship.IsAlliesWithLocalPlayer)
					_iff.TextProvider = Strings.KeyString("CommsBox/IffAlly");
				else
					_iff.TextProvider = Strings.KeyString("CommsBox/IffNeutral");


				// Takes the distance between the two bounding circles and divides it by 1000, so
				// 2500 gives 2.5 for the DistFmt text.
				float dist = _toolbox._ship.DetWorldBoundingCircle.DistanceTo(Ship.DetWorldBoundingCircle) / 1000;
				_distance.Text = Strings.FormatText("CommsBox/DistFmt", dist);

				// Mirrors DoShipCall's two guards, so the button is disabled whenever a click on
				// it would be ignored.
				_callBtn.SelfInputActive = _toolbox._isCalling == null && !CommWindow.IsCommWindowOpen(Ship);
			}

			private void OnCallClicked(object sender, EventArgs e) => _toolbox.DoShipCall(Ship);

			private void OnLogoClicked(object sender, EventArgs e)
			{
				Ship.Sim.Camera.ViewController.FocusOn(Ship, append: Inputs.Game.AppendSelection);
			}

			/// <summary>
			/// MouseStayed repeats this every frame the button is hovered, because DrawUnderlay
			/// clears the override after each draw.
			/// </summary>
			private void OnMouseOver(object sender, EventArgs e) => _toolbox._commsState.OverrideTargetShip = Ship;
		}
		#endregion
	}
}
