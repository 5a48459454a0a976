using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;

namespace Garvetix.Codex
{
	/// <summary>
	/// The codex in the game's HUD: while tutorials are on (in the settings and for the kind of
	/// game), it offers the next tutorial page the player has neither seen nor hidden, to read in
	/// the codex or to hide.
	/// </summary>
	internal class CodexHudGui : LayoutBox, IDisposable
	{
		private readonly GameGui _gameGui;
		private readonly Label _titleLbl;
		private CodexPageRules? _page;
		private CodexDialog? _openDialog;

		public GameRoot Game { get; }

		public CodexHudGui(GameRoot game, GameGui gameGui)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));
			_gameGui = gameGui ?? throw new ArgumentNullException(nameof(gameGui));

			CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			Width = 300f;
			AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10f);
			Children.WidgetPadding = new Vector2(6f);
			ToolTipDisplay = gameGui.ToolTipLabelRight;
			WidgetRules.AddBlur(this);

			_titleLbl = new Label();
			_titleLbl.TextRenderer.FontSize = 20;
			_titleLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			AddChild(_titleLbl);

			var readBtn = new Button { TextProvider = Strings.KeyString("Codex/Read"), Height = 32f };
			readBtn.Clicked += OnReadClicked;
			AddChild(readBtn);

			var hideBtn = new Button { TextProvider = Strings.KeyString("Codex/Hide"), Height = 32f };
			hideBtn.Clicked += OnHideClicked;
			AddChild(hideBtn);

			// Watched from the GUI's root, since this box takes no input while it is hidden.
			gameGui.RootWidget.BeforeFrameInput += OnUpdatingUIState;
		}

		public void Dispose()
		{
			_gameGui.RootWidget.BeforeFrameInput -= OnUpdatingUIState;
			_openDialog?.Close();
			_openDialog = null;
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			_page = null;
			if (Settings.ShowTutorials && Game.NetManager.ShowTutorials)
			{
				_page = GameApp.Rules.Codex.CodexPages.FirstOrDefault(p => !p.IsTip && !p.IsSeen);
			}
			SelfActive = _page != null;
			if (_page != null)
				_titleLbl.TextProvider = CodexDialog.GetTitle(_page);
		}

		private void OnReadClicked(object sender, EventArgs e)
		{
			if (_page == null)
				return;
			_openDialog = new CodexDialog(_page);
			App.Director.PushState(_openDialog);
		}

		private void OnHideClicked(object sender, EventArgs e)
		{
			if (_page == null)
				return;
			Settings.CodexPageStates.TryGetValue(_page.ID, out CodexPageState state);
			Settings.CodexPageStates[_page.ID] = state | CodexPageState.Hidden;
		}
	}
}
