using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.Gui
{
	/// <summary>
	/// Lists the mods that a saved game, a recording or a host's game uses and this game has not
	/// loaded, and offers to sync the enabled mods to them in the mods dialog (which then asks for a
	/// restart), to go on without them where that is allowed, or to cancel. Continue tells the
	/// caller whether to go on.
	/// </summary>
	internal class ModsSyncDialog : DialogBase
	{
		public enum ModsSyncMode
		{
			/// <summary>Syncing and going on without the mods are both offered.</summary>
			AllowModSync,
			/// <summary>Only going on without the mods is offered.</summary>
			AlwaysShowDialog,
			/// <summary>Syncing with a host's mods is offered; going on only for a file.</summary>
			SyncWithHost,
		}

		private const int DEFAULT_WIDTH = 600;
		private const int DEFAULT_HEIGHT = 450;

		private readonly List<ModData> _mods;

		/// <summary>
		/// True once the player chose to go on without syncing.
		/// </summary>
		public bool Continue { get; private set; }

		/// <param name="isReplay">The mods come from a file (a saved game or a recording) rather
		/// than from a host.</param>
		public ModsSyncDialog(IEnumerable<ModData> mods, ModsSyncMode mode, bool isReplay = false)
		{
			if (mods == null)
				throw new ArgumentNullException(nameof(mods));
			_mods = mods.ToList();

			var window = new WindowBox();
			window.Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			window.BoundsProvider = RootWidget;
			window.TitleTextProvider = Strings.KeyString("ModsSync/Title");
			window.AutoClose = false;
			window.CloseButton.Clicked += (_, _) => Close();
			window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			window.Children.BorderPadding = new Borders(10f);
			window.Children.WidgetPadding = new Vector2(4f);
			AddChild(window);

			var desc = new Label();
			desc.TextProvider = Strings.KeyString(isReplay ? "ModsSync/FileModsDesc" : "ModsSync/HostModsDesc");
			desc.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			desc.DockMode = DockMode.Top;
			window.DockedChildren.Add(desc);

			foreach (ModData mod in _mods)
			{
				var lbl = new Label();
				lbl.Text = string.IsNullOrEmpty(mod.Version) ? mod.Name : $"{mod.Name} ({mod.Version})";
				lbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
				window.AddChild(lbl);
			}

			var buttons = new LayoutBox();
			buttons.NineSlice.Flags = NineSliceFlags.None;
			buttons.DockMode = DockMode.Bottom;
			buttons.Height = 50f;
			buttons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterBottom;
			buttons.Children.WidgetPadding = new Vector2(10f);
			window.DockedChildren.Add(buttons);

			bool offerSync = mode != ModsSyncMode.AlwaysShowDialog;
			bool offerContinue = mode != ModsSyncMode.SyncWithHost || isReplay;
			if (offerSync)
			{
				var syncBtn = new Button(WidgetRules.Instance.GoodButton) { TextProvider = Strings.KeyString("ModsSync/Sync"), Width = 160f };
				syncBtn.Clicked += OnSyncClicked;
				buttons.AddChild(syncBtn);
			}
			if (offerContinue)
			{
				var continueBtn = new Button { TextProvider = Strings.KeyString("ModsSync/Continue"), Width = 160f };
				continueBtn.Clicked += (_, _) =>
				{
					Continue = true;
					Close();
				};
				buttons.AddChild(continueBtn);
			}
			var cancelBtn = new Button { TextProvider = Strings.KeyString("Misc/Cancel"), Width = 160f };
			cancelBtn.Hotkey = Inputs.General.Cancel;
			cancelBtn.Clicked += (_, _) => Close();
			buttons.AddChild(cancelBtn);
		}

		private void OnSyncClicked(object sender, EventArgs e)
		{
			Close();
			var modsDialog = new ModsDialog();
			App.Director.PushState(modsDialog);
			modsDialog.SynchronizeMods(_mods);
		}
	}
}
