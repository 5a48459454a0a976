/*
 * Builds the comms dialog between a caller ship and an AI-controlled callee. The window is titled
 * with the callee's name and holds a tab box with one tab for each service the callee's AI offers
 * the caller: missions, crew hiring, trade and techs. Each tab's content is built by a factory the
 * first time its page is active. While the window is active, each input pass checks that both
 * ships still exist and that the callee still answers, and deactivates the window if not. A static
 * weak table keyed by ship answers whether a comm window is open for a ship or a game.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Gui;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.ToolTips;
using JetBrains.Annotations;
using Garvetix.Localization;
using static Halfling.App;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Career.Comms
{
	[PublicAPI]
	internal partial class CommWindow : WindowBox
	{
		/// <summary>
		/// ConditionalWeakTable holds its keys weakly, so an entry does not keep its Ship alive and
		/// disappears once the ship is collected.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, CommWindow> s_openWindows
				= new ConditionalWeakTable<Ship, CommWindow>();
		
		public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;

		public Ship Caller { get; }

		public Ship Callee { get; }

		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;

		public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

		public CommWindow([NotNull] GameRoot game, [NotNull] Ship caller, [NotNull] Ship callee)
		{
			if (game == null)
			{
				throw new ArgumentNullException(nameof(game));
			}

			if (caller == null)
			{
				throw new ArgumentNullException(nameof(caller));
			}

			if (callee == null)
			{
				throw new ArgumentNullException(nameof(callee));
			}

			// The tab choices below call methods on callee.AI, so a callee without an AI is
			// rejected up front.
			if (callee.AI == null)
			{
				throw new ArgumentException(
						"The callee ship does not have an AI attached to it.",
						nameof(callee));
			}

			Game = game;
			Caller = caller;
			Callee = callee;

			TitleText = callee.Metadata.PlainShipName;
			TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
			TitleLabel.TextRenderer.Padding = new Borders(10, 0, 0, 0);

			// Starts at 720 by 600; resizing may shrink the height to 400 but never the width
			// below 720.
			Size = new Halfling.Geometry.Vector2(720, 600);
			ResizeController.MinSize = new Halfling.Geometry.Vector2(720, 400);
			Children.ClipPadding = new Borders(0, -34, 0, 0);

			var tabs = new TabBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = {Flags = NineSliceFlags.None},
				InputBlockMode = InputBlockMode.Blocking
			};

			tabs.TabsListBox.NineSlice.RectProvider = new OffsetRectProvider(
					tabs.TabsListBox.NineSlice.RectProvider,
					0f,
					34f,
					0f,
					0f);

			tabs.TabsListBox.NineSlice.Flags = NineSliceFlags.Top | NineSliceFlags.Bottom;
			tabs.TabsListBox.AutoSize.HeightPadding = 34;
			tabs.TabsListBox.Children.ClipPadding = new Borders(0, -34, 0, 0);
			tabs.TabsListBox.Children.BorderPadding = new Borders(5);
			tabs.TabsListBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
			tabs.TabsListBox.InputBlockMode = InputBlockMode.Blocking;

			AddChild(tabs);

			// Adds a 50 by 50 icon tab whose tooltip shows above it, with an empty scroll page
			// that pageBoxFactory fills once.
			void AddTab(ISprite icon, ITextProvider tooltip, Action<ScrollBox> pageBoxFactory)
			{
				var tabListItem = new ImageListItem(icon, null!);

				tabListItem.CopySettingsFrom(WidgetRules.Instance.TabButton);

				tabListItem.ToolTips.TextProvider = tooltip;
				tabListItem.ToolTipDisplay = game.Gui.ToolTipLabelAbove;
				tabListItem.Size = new Halfling.Geometry.Vector2(50, 50);
				tabListItem.AutoSize.AutoWidthMode = AutoSizeMode.None;
				tabListItem.ImageRectController.InnerRectMode = InnerRectMode.Fixed;
				tabListItem.ImageSprite.ScaleMode = SpriteScaleMode.Fit;

				var pageBox = new ScrollBox(TabBox.DefaultPageBox)
				{
					NineSlice = {Flags = NineSliceFlags.None},
					AnchorRect = AnchorPresets.Fill
				};

				tabs.AddTab(tabListItem, pageBox);

				// Unsubscribes itself after the first run, so reactivating the tab later does not
				// rebuild the page; the clock reset is queued once, before the next draw.
				void CreatePageBox(object? sender, EventArgs? e)
				{
					pageBoxFactory(pageBox);
					pageBox.SelfActivated -= CreatePageBox;

					game.Gui.AddOneTimePreDrawCallback(_ => Clock.ResetThisFrameElapsedTime());
				}

				// Both branches lead to the factory running exactly once for this page.
				if (pageBox.SelfActive)
				{
					// If it's immediately active, then the page will be created now.
					CreatePageBox(null, null);
				}
				else
				{
					pageBox.SelfActivated += CreatePageBox;
				}
			}

			// Tabs are added in a fixed order and only for services the AI will give this caller;
			// if it offers none, the tab box stays empty.
			if (callee.AI.WillProvideMissions(caller))
			{
				AddTab(
						icon : Rules.MissionsTabIcon,
						tooltip : Strings.KeyString("CommWindow/Missions"),
						pageBoxFactory : pageBox => new CommMissionsTab(pageBox, game, caller, callee));
			}

			if (callee.AI.WillProvideCrew(caller))
			{
				AddTab(
						icon : Rules.HireTabIcon,
						tooltip : Strings.KeyString("CommWindow/HireCrew"),
						pageBoxFactory : pageBox => new CommHireTab(pageBox, game, caller, callee));
			}

			if (callee.AI.WillTradeWith(caller))
			{
				AddTab(
						icon : Rules.TradeTabIcon,
						tooltip : Strings.KeyString("CommWindow/Trade"),
						pageBoxFactory : pageBox => new CommTradeTab(pageBox, game, caller, callee));
			}

			if (callee.AI.WillProvideTechs(caller))
			{
				// Unlike the other tabs, the techs page is built without the caller.
				AddTab(
						icon : Rules.TechsTabIcon,
						tooltip : Strings.KeyString("CommWindow/Techs"),
						pageBoxFactory : pageBox => new CommTechsTab(pageBox, game, callee));
			}

			Parented += OnParented;
			Unparenting += OnUnparenting;
			RenderingDeactivated += OnRenderingDeactivated;
			// Registers OnUpdatingUIState, which closes the window or requests open comms on each
			// pass while active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			WidgetRules.AddDialogTweens(this, null);
			WidgetRules.AddBlur(this);
		}

		/// <summary>
		/// True only while the table holds an entry for this exact ship.
		/// </summary>
		public static bool IsCommWindowOpen(Ship callee)
		{
			return s_openWindows.TryGetValue(callee, out _);
		}

		/// <summary>
		/// Scans every live entry and compares each ship's Game, so the cost grows with the number
		/// of open windows.
		/// </summary>
		public static bool IsCommWindowOpen(GameRoot game)
		{
			foreach (var (ship, _) in s_openWindows)
			{
				if (ship.Game == game)
				{
					return true;
				}
			}

			return false;
		}

		#region Event handlers

		private void OnUpdatingUIState(object? sender, EventArgs? e)
		{
			// Short-circuit order means WillShipAnswerCall runs only when both ships still exist;
			// returning early also skips the comms request and the roof override below.
			if (!Caller.ExistsInSim(Sim, true)
				|| !Callee.ExistsInSim(Sim, true)
				|| !SimMode.WillShipAnswerCall(Caller, Callee))
			{
				SelfActive = false;
				return;
			}

			// Runs on every pass, so the open-comms input is enqueued again each time until the
			// sim lists the caller among the callee's open comms.
			if (!SimMode.OpenComms.TryGetValue(Callee, out var openComms)
				|| !openComms.Contains(Caller))
			{
				Game.NetManager.EnqueueInput(
						new MPOpenCommsInput(Caller, Callee));
			}

			// Reapplied on every pass while the window stays open, keeping the callee's roof from
			// being forced visible.
			Sim.Rendering.ForceShowRoofs[Callee] = false;
		}

		/// <summary>
		/// Removing the window from its parent once it stops rendering is how a window deactivated
		/// above leaves the GUI.
		/// </summary>
		private void OnRenderingDeactivated(object? sender, EventArgs? e)
		{
			this.Unparent();
		}

		#endregion
	}
}
