/*
 * Keeps a scrolling column of player rows in step with an IDataSource of LobbyPlayerInfo, reacting
 * to the ranges it reports as added, updated or removed. _playerItems runs parallel to the data
 * source, so a data index maps straight to its row. Each row shows the sanitized name, an in-game
 * icon and a hover menu whose mute and ban toggles edit Settings sets keyed by the player's unique
 * key. Subscribing to the source's events is optional at construction and can be switched later
 * with the register and unregister pair.
 */
namespace Garvetix.Gui.Multiplayer;

using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Gui.Triggers;
using Halfling.Graphics;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Triggers;
using Halfling.Graphics.Text;
using JetBrains.Annotations;
using Localization;
using Garvetix.Multiplayer;

internal class PlayerListBox : ScrollBox
{
	private readonly IDataSource<LobbyPlayerInfo> _players;
	/// <summary>
	/// Indexed like _players: entry i is the row for _players[i]. A removed row can stay in
	/// Children for a while after its entry is gone, while it fades out.
	/// </summary>
	private readonly List<PlayerItem> _playerItems = new();

	public PlayerListBox(IDataSource<LobbyPlayerInfo> players, bool registerEventSubscribers)
	{
		if (players == null) throw new ArgumentNullException(nameof(players));

		_players = players;

		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		Children.BorderPadding = new(10f);
		Children.WidgetPadding = new Vector2(0f, 10f);
		ScrollBarController.ShowVertical = ScrollBarShowMode.WhenCanScroll;
		ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;

		// Seeds one row per existing player by treating the whole current list as a single added
		// range starting at 0. The null sender is harmless because the handler never reads it.
		OnPlayersAdded(null!, new(0, _players.Count));
		if (registerEventSubscribers) {
			RegisterEventSubscribers();
		}
	}

	public void RegisterEventSubscribers()
	{
		_players.DataRangeAdded += OnPlayersAdded;
		_players.DataRangeUpdated += OnPlayersUpdated;
		_players.DataRangeRemoved += OnPlayersRemoved;
	}

	public void UnregisterEventSubscribers()
	{
		_players.DataRangeAdded -= OnPlayersAdded;
		_players.DataRangeUpdated -= OnPlayersUpdated;
		_players.DataRangeRemoved -= OnPlayersRemoved;
	}

	public void RefreshBannedAndMuted()
	{
		foreach (var item in _playerItems) {
			item.RefreshBannedAndMuted();
		}
	}

	private void OnPlayersAdded(object sender, DataRangeEventArgs e)
	{
		for (int i = 0; i < e.Count; i++) {
			int index = i + e.StartIndex;
			var player = _players[index];
			var item = new PlayerItem(player);
			// Inserting at the reported index, rather than appending, keeps _playerItems aligned
			// with the source when players are added mid-list.
			_playerItems.Insert(index, item);
			AddChild(item);
		}
	}

	private void OnPlayersUpdated(object sender, DataRangeEventArgs e)
	{
		for (int i = 0; i < e.Count; i++) {
			int index = i + e.StartIndex;
			var item = _playerItems[index];
			item.Update(_players[index]);
		}
	}

	private void OnPlayersRemoved(object sender, DataRangeEventArgs e)
	{
		for (int i = 0; i < e.Count; i++) {
			int index = i + e.StartIndex;
			var item = _playerItems[index];
			// The row stays in Children while its self-active tween plays out, and is removed only
			// once it stops rendering.
			item.SelfRenderingDeactivated += (_, _) => Children.Remove(item);
			item.SelfActive = false;
		}
		// The parallel list drops the range at once, so later indices match the source even while
		// the removed rows still animate. For example, removing StartIndex 1, Count 2 from five
		// rows leaves three entries, and the old fourth row is now at index 1.
		_playerItems.RemoveRange(e.StartIndex, e.Count);
	}

	private class PlayerItem : LayoutBox
	{
		private string? _uniquePlayerKey;
		private readonly Label _nameLbl;
		private readonly Image _inGameImg;
		private readonly MenuCategory _menu;
		private readonly MenuToggleItem _muteBtn;
		private readonly MenuToggleItem _banBtn;

		public PlayerItem(LobbyPlayerInfo info)
		{
			AutoSize.AutoHeightMode = AutoSizeMode.ExpandToFitChildren;
			NineSlice.Flags = NineSliceFlags.None;

			_nameLbl = new()
			{
				AnchorRect = AnchorPresets.TopStretch,
				TextRenderer =
				{
					HAlignment = HAlignment.Left,
					OversizeMode = OversizeMode.ExpandToFitText,
				},
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.ExpandToFitChildren,
				},
			};
			AddChild(_nameLbl);

			_inGameImg = new(GameApp.Rules.Menus.PlayerInGameSprite)
			{
				DockMode = DockMode.None,
				Sprite = { ScaleMode = SpriteScaleMode.NonUniformToFit },
				Width = 20f,
			};

			DockedChildren.Add(_inGameImg);

			_menu = new(WidgetRules.Instance.HamburgerFlatButtonDown)
			{
				AnchorRect = AnchorPresets.TopRight,
			};
			// With a top-right anchor, shifting left by its own width puts the menu button inside
			// the row's right edge.
			_menu.X = -_menu.Width;
			// The menu does not enlarge the row, and it stays hidden until RefreshMenu shows it.
			_menu.AutoSize.IgnoreForParentAutoSize = true;
			_menu.SelfActive = false;

			MouseEntered += RefreshMenu;
			MouseLeft += RefreshMenu;
			_menu.DropTargetController.TargetShown += RefreshMenu;
			_menu.DropTargetController.TargetHidden += RefreshMenu;

			AddChild(_menu);

			string? uniquePlayerKey = info.PlayerEP?.GetUniquePlayerKey();

			_muteBtn = _menu.AddToggleItem(ToggleButton.Style.Normal,
				Strings.KeyString("LobbyScreen/Mute"));
			_muteBtn.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/MuteTip");
			// Both toggles get their initial state before Selected and Deselected are subscribed,
			// so setting that state does not write to Settings.
			_muteBtn.IsSelected = uniquePlayerKey != null && Settings.MutedPlayers.Contains(uniquePlayerKey);
			_muteBtn.Selected += OnMuted;
			_muteBtn.Deselected += OnUnmuted;
			_muteBtn.CloseWhenClicked = false;

			_banBtn = _menu.AddToggleItem(ToggleButton.Style.Normal,
				Strings.KeyString("LobbyScreen/Ban"));
			_banBtn.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/BanTip");
			_banBtn.IsSelected = uniquePlayerKey != null && Settings.BannedPlayers.Contains(uniquePlayerKey);
			_banBtn.Selected += OnBanned;
			_banBtn.Deselected += OnUnbanned;
			_banBtn.CloseWhenClicked = false;

			// Add Copy Player ID button
			if (uniquePlayerKey != null) {
				var copyIdBtn = _menu.AddItem(Strings.KeyString("LobbyScreen/CopyPlayerID"));
				copyIdBtn.ToolTips.TextProvider =
					Strings.KeyString("LobbyScreen/CopyPlayerIDTip");

				copyIdBtn.Clicked += (_, _) => {
					// Copies the key read at construction; a later Update that changes
					// _uniquePlayerKey does not change what this copies.
					App.Platform.SetClipboardText(uniquePlayerKey);
				};
			}

			WidgetRules.AddWidgetLocationTweens(this, 0.2f);

			// Trigger tweens
			Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) => {
				// Both influencers get a weight of 1 - weightFunc(). At tween weight 0 they apply
				// fully (transparent white, offset of -100 on X); at weight 1 they do not apply at
				// all. In and out each take 0.2 seconds.
				widget.Animator.AddActiveInfluencer(
					new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
				widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new(-100f, 0f),
					() => 1 - weightFunc()));
			}) {
				InTime = 0.2f,
				OutTime = 0.2f,
				DontAnimateAtFull = true,
			});

			Update(info);
		}

		public void Update(LobbyPlayerInfo info)
		{
			_uniquePlayerKey = info.PlayerEP?.GetUniquePlayerKey();

			_nameLbl.Text = TextUtils.SanitizePlayerName(info.PlayerName);
			// Left padding is added only while the in-game icon is shown.
			_nameLbl.TextRenderer.Padding = new(info.GameName != null ? 4 : 0, 0f, 0f, 0f);

			_inGameImg.SelfActive = info.GameName != null;
			_inGameImg.ToolTips.Text = info.GameName?.EscapeForXml();

			// A row without a unique key cannot use its toggles, so the key is non-null whenever
			// the mute and ban handlers run from input.
			_muteBtn.SelfInputActive = _uniquePlayerKey != null;
			_banBtn.SelfInputActive = _uniquePlayerKey != null;
		}

		public void RefreshBannedAndMuted()
		{
			_muteBtn.IsSelected = _uniquePlayerKey != null && Settings.MutedPlayers.Contains(_uniquePlayerKey);
			_banBtn.IsSelected = _uniquePlayerKey != null && Settings.BannedPlayers.Contains(_uniquePlayerKey);
		}

		private void RefreshMenu(object sender, EventArgs eventArgs) =>
			_menu.SelfActive = IsMouseOver || _menu.DropTargetController.IsShowingTarget;

		private void OnMuted(object sender, EventArgs e) => Settings.MutedPlayers.Add(_uniquePlayerKey!);
		private void OnUnmuted(object sender, EventArgs e) => Settings.MutedPlayers.Remove(_uniquePlayerKey!);
		private void OnBanned(object sender, EventArgs e) => Settings.BannedPlayers.Add(_uniquePlayerKey!);
		private void OnUnbanned(object sender, EventArgs e) => Settings.BannedPlayers.Remove(_uniquePlayerKey!);
	}
}
