using System;
using System.IO;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;

namespace Garvetix.Modes.Pvp.Domination
{
	/// <summary>
	/// One ship slot of the Domination ship bar: the icon of a set ship, which buys it when clicked
	/// (or, on a button that does not buy, asks to change it), an add button on the first free
	/// slot, and change and remove buttons on a set ship. Clicks only raise the events; the slot
	/// shows a change once the mode sets it through SetHasShip, SetEmptyAddable or SetEmpty.
	/// </summary>
	internal class ShipButton : SimpleBox, IDisposable
	{
		/// <summary>
		/// Whether the player may change the slot's ship.
		/// </summary>
		public enum ChangeStyle
		{
			/// <summary>No add, change or remove buttons.</summary>
			Disabled,

			/// <summary>
			/// Add, change and remove buttons, whose clicks ask for the change; the slot shows it
			/// once it has gone through.
			/// </summary>
			Async,
		}

		public enum ShipButtonMode
		{
			Empty,
			EmptyAddable,
			HasShip,
		}

		private readonly ChangeStyle _changeStyle;
		private readonly bool _buyOnClick;
		private readonly ImageButton _shipBtn;
		private readonly Button _addBtn;
		private readonly Button _changeBtn;
		private readonly ImageButton _delBtn;
		private Texture _iconTex;

		/// <summary>
		/// The icon of a set ship was clicked on a button that buys.
		/// </summary>
		public event EventHandler<EventArgs> ShipClicked;
		public event EventHandler<EventArgs> AddOrChangeClicked;
		public event EventHandler<EventArgs> RemoveClicked;

		public ShipButtonMode Mode { get; private set; }

		/// <summary>
		/// Whether the ship's icon takes clicks; its tooltip shows either way.
		/// </summary>
		public bool ShipInputActive
		{
			get => _shipBtn.SelfInputActive;
			set => _shipBtn.SelfInputActive = value;
		}

		private bool CanChange => _changeStyle != ChangeStyle.Disabled;

		public ShipButton(ChangeStyle changeStyle, bool buyOnClick)
		{
			_changeStyle = changeStyle;
			_buyOnClick = buyOnClick;
			NineSlice.Flags = NineSliceFlags.None;
			Size = new Vector2(64f, 64f);

			_shipBtn = new ImageButton();
			_shipBtn.PercentileRect = new Rect(0f, 0f, 100f, 100f);
			_shipBtn.Clicked += OnShipClicked;
			AddChild(_shipBtn);

			_addBtn = new Button();
			_addBtn.SelfActive = false;
			_addBtn.PercentileRect = new Rect(0f, 0f, 100f, 100f);
			_addBtn.TextProvider = Strings.KeyString("GameSetupScreen/AddShip");
			_addBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/AddShipTip");
			_addBtn.StateNormalTextRenderer.FontSize = 32;
			_addBtn.StateHighlightedTextRenderer.FontSize = 32;
			_addBtn.StatePressedTextRenderer.FontSize = 32;
			_addBtn.StateDisabledTextRenderer.FontSize = 32;
			_addBtn.Clicked += (sender, e) => AddOrChangeClicked?.Invoke(this, e);
			AddChild(_addBtn);

			_changeBtn = new Button(WidgetRules.Instance.SquareButton);
			_changeBtn.SelfActive = false;
			_changeBtn.AnchorRect = AnchorPresets.TopLeft;
			_changeBtn.Rect = new Rect(2f, 2f, 24f, 24f);
			_changeBtn.TextProvider = Strings.KeyString("GameSetupScreen/ChangeShip");
			_changeBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/ChangeShipTip");
			_changeBtn.Clicked += (sender, e) => AddOrChangeClicked?.Invoke(this, e);
			AddChild(_changeBtn);

			_delBtn = new ImageButton(WidgetRules.Instance.WindowBox.CloseButton);
			_delBtn.SelfActive = false;
			_delBtn.AnchorRect = AnchorPresets.TopRight;
			_delBtn.Rect = new Rect(-26f, 2f, 24f, 24f);
			_delBtn.ToolTips.TextProvider = Strings.KeyString("GameSetupScreen/RemoveShipTip");
			_delBtn.Clicked += (sender, e) => RemoveClicked?.Invoke(this, e);
			AddChild(_delBtn);

			SetEmpty();
		}

		public void Dispose()
		{
			_iconTex?.Dispose();
			_iconTex = null;
		}

		/// <summary>
		/// Shows the ship: its icon, with its name and cost as the tooltip, and the change and
		/// remove buttons when the ship may be changed.
		/// </summary>
		public void SetHasShip(MPShipInit ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			_iconTex?.Dispose();
			using (var stream = new MemoryStream(ship.IconData))
			using (var iconData = TextureData.LoadFrom(stream))
			{
				_iconTex = App.Graphics.Textures.Create(iconData);
			}
			_shipBtn.ImageSprite.CopySpriteFrom(_iconTex);
			_shipBtn.ToolTips.Text = "<b>" + StringTools.EscapeForXml(ship.ShipName) + "</b>\n" + ship.ShipCost.ToXmlCostString();
			_shipBtn.ToolTips.InputDisabledText = _shipBtn.ToolTips.Text;
			_shipBtn.SelfActive = true;
			_shipBtn.SelfInputActive = _buyOnClick || CanChange;
			_addBtn.SelfActive = false;
			// A button that does not buy changes the ship through its icon.
			_changeBtn.SelfActive = CanChange && _buyOnClick;
			_delBtn.SelfActive = CanChange;
			Mode = ShipButtonMode.HasShip;
		}

		/// <summary>
		/// An empty slot that a ship may be added to: the add button, when the ship may be changed.
		/// </summary>
		public void SetEmptyAddable()
		{
			ClearShip();
			_shipBtn.SelfActive = !CanChange;
			_addBtn.SelfActive = CanChange;
			Mode = ShipButtonMode.EmptyAddable;
		}

		/// <summary>
		/// An empty slot that takes no ship yet: a blank icon.
		/// </summary>
		public void SetEmpty()
		{
			ClearShip();
			_shipBtn.SelfActive = true;
			_addBtn.SelfActive = false;
			Mode = ShipButtonMode.Empty;
		}

		private void ClearShip()
		{
			_shipBtn.ImageSprite.CopySpriteFrom(null);
			_iconTex?.Dispose();
			_iconTex = null;
			_shipBtn.ToolTips.Text = null;
			_shipBtn.ToolTips.InputDisabledText = null;
			_shipBtn.SelfInputActive = false;
			_changeBtn.SelfActive = false;
			_delBtn.SelfActive = false;
		}

		private void OnShipClicked(object sender, EventArgs e)
		{
			if (_buyOnClick)
				ShipClicked?.Invoke(this, e);
			else
				AddOrChangeClicked?.Invoke(this, e);
		}
	}
}
