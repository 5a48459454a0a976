/*
 * A 64x64 slot in a player's ship list that shows a ship icon, an add button or a bare image
 * button, and lets the player pick a ship from the library or remove one. A click loads the chosen
 * design on a background task, checks it against the current mode config, serializes the design
 * and a resized icon, and sends both to the server over an RPC. The click handler itself never
 * changes the slot; SetShip and ClearShip do. The setup screen's _shipLoadsInProgress counter is
 * raised around each background step and lowered after it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Network.Rpc;

namespace Garvetix.Gui.Multiplayer
{
	internal partial class GameSetupScreen : GuiRoot, MPModeConfigGui.IGameInfo
	{
		private enum HostDisconnectReason : byte
		{
			Canceled = 0,
			Kicked = 1,
			ConnectionLost = 2
		}

		private class ShipButton : SimpleBox, IDisposable
		{
			private readonly GameSetupScreen _gss;

			private readonly PlayerWidget _pw;

			private readonly ImageButton _shipBtn;

			private readonly Button _addBtn;

			private readonly ImageButton _delBtn;

			private Texture _iconTex;

			private bool p_allowAssignment;

			private bool p_isFirstEmpty;

			/// <summary>
			/// Looked up among the player's ship widgets on every access, so it follows any
			/// reordering; the mode config uses it for per-slot value ranges and legality.
			/// </summary>
			private int _index => ((WidgetChildren<ShipButton>)_pw.Ships.Children).IndexOf(this);

			public bool AllowAssignment
			{
				private get
				{
					return p_allowAssignment;
				}
				set
				{
					// With a ship, assignment only toggles clicking and removal. When the slot is
					// empty, only the first empty slot shows the add button while the others show
					// the inactive image button, and with assignment off no slot shows the add
					// button.
					p_allowAssignment = value;
					if (HasShip)
					{
						((Widget)_shipBtn).SelfInputActive = value;
						((Widget)_delBtn).SelfActive = value;
					}
					else if (value)
					{
						((Widget)_addBtn).SelfActive = IsFirstEmpty;
						((Widget)_shipBtn).SelfActive = !IsFirstEmpty;
					}
					else
					{
						((Widget)_addBtn).SelfActive = false;
						((Widget)_shipBtn).SelfActive = true;
					}
				}
			}

			public bool IsFirstEmpty
			{
				private get
				{
					return p_isFirstEmpty;
				}
				set
				{
					p_isFirstEmpty = value;
					// Only an empty slot that allows assignment changes its buttons here; in other
					// cases the AllowAssignment setter or SetShip has already picked the visible
					// button.
					if (!HasShip && AllowAssignment)
					{
						((Widget)_addBtn).SelfActive = value;
						((Widget)_shipBtn).SelfActive = !value;
					}
				}
			}

			public bool HasShip { get; private set; }

			public string ShipName { get; private set; }

			public int ShipCost { get; private set; }

			public byte[] ShipData { get; set; }

			public Ship LoadedShip { get; set; }

			public uint? ShipKey { get; private set; }

			public byte[] IconData { get; set; }

			public ShipButton(GameSetupScreen gss, PlayerWidget pw)
			{
				_gss = gss ?? throw new ArgumentNullException("gss");
				_pw = pw ?? throw new ArgumentNullException("pw");
				base.NineSlice.Flags = NineSliceFlags.None;
				((Widget)this).Size = new Vector2(64f, 64f);
				_shipBtn = new ImageButton();
				((Widget)_shipBtn).SelfInputActive = false;
				((Widget)_shipBtn).PercentileRect = new Rect(0f, 0f, 100f, 100f);
				// The image button and the add button open the same picker, so clicking a filled
				// slot replaces its ship.
				_shipBtn.Clicked += new EventHandler<EventArgs>(OnAddOrChangeClicked);
				base.AddChild((Widget)_shipBtn);
				_addBtn = new Button();
				((Widget)_addBtn).SelfActive = false;
				((Widget)_addBtn).PercentileRect = new Rect(0f, 0f, 100f, 100f);
				_addBtn.TextProvider = (ITextProvider)Strings.KeyString("GameSetupScreen/AddShip");
				((Widget)_addBtn).ToolTips.TextProvider = (ITextProvider)Strings.KeyString("GameSetupScreen/AddShipTip");
				_addBtn.StateNormalTextRenderer.FontSize = 32;
				_addBtn.StateHighlightedTextRenderer.FontSize = 32;
				_addBtn.StatePressedTextRenderer.FontSize = 32;
				_addBtn.StateDisabledTextRenderer.FontSize = 32;
				_addBtn.Clicked += new EventHandler<EventArgs>(OnAddOrChangeClicked);
				base.AddChild((Widget)_addBtn);
				_delBtn = new ImageButton(((WindowBox<Widget>)WidgetRules.Instance.WindowBox).CloseButton);
				((Widget)_delBtn).SelfActive = false;
				((Widget)_delBtn).AnchorRect = AnchorPresets.TopRight;
				((Widget)_delBtn).Rect = new Rect(-26f, 2f, 24f, 24f);
				((Widget)_delBtn).ToolTips.TextProvider = (ITextProvider)Strings.KeyString("GameSetupScreen/RemoveShipTip");
				// The close icon is hidden while the remove button has no input and is shown again
				// when input returns.
				_delBtn.Clicked += new EventHandler<EventArgs>(OnRemoveClicked);
				((Widget)_delBtn).InputDeactivated += delegate
				{
					((WidgetComponent)_delBtn.ImageSprite).SelfActive = false;
				};
				((Widget)_delBtn).InputActivated += delegate
				{
					((WidgetComponent)_delBtn.ImageSprite).SelfActive = true;
				};
				base.AddChild((Widget)_delBtn);
			}

			public void Dispose()
			{
				_iconTex?.Dispose();
				LoadedShip?.Dispose();
			}

			public void SetShip(TextureData shipIcon, string shipName, int shipCost, uint shipKey)
			{
				if (shipIcon == null)
				{
					throw new ArgumentNullException("shipIcon");
				}
				if (shipName == null)
				{
					throw new ArgumentNullException("shipName");
				}
				// The old icon texture is disposed before it is replaced, so repeated SetShip
				// calls do not pile up textures.
				_iconTex?.Dispose();
				_iconTex = App.Graphics.Textures.Create(shipIcon, default(TextureSampleMode), default(TextureUVMode), default(TextureUVMode), default(PerformanceMode), null);
				_shipBtn.ImageSprite.CopySpriteFrom((ISprite)_iconTex);
				((Widget)_shipBtn).ToolTips.Text = "<b>" + StringTools.EscapeForXml(shipName) + "</b>\n" + shipCost.ToXmlCostString();
				((Widget)_shipBtn).ToolTips.InputDisabledText = ((Widget)_shipBtn).ToolTips.Text;
				((Widget)_shipBtn).SelfActive = true;
				((Widget)_shipBtn).SelfInputActive = AllowAssignment;
				((Widget)_delBtn).SelfActive = AllowAssignment;
				((Widget)_addBtn).SelfActive = false;
				HasShip = true;
				ShipName = shipName;
				ShipCost = shipCost;
				ShipKey = shipKey;
				// A ship loaded for an earlier assignment no longer matches this slot, so it is
				// dropped.
				LoadedShip?.Dispose();
				LoadedShip = null;
				// A filled slot can't be the first empty one, and clearing the flag keeps the add
				// button hidden.
				IsFirstEmpty = false;
			}

			public void ClearShip()
			{
				// Clearing an empty slot does nothing, so repeated calls leave the buttons as they
				// are.
				if (!HasShip)
				{
					return;
				}
				_shipBtn.ImageSprite.CopySpriteFrom((ISprite)null);
				_iconTex?.Dispose();
				_iconTex = null;
				((Widget)_shipBtn).ToolTips.Text = null;
				((Widget)_shipBtn).ToolTips.InputDisabledText = null;
				((Widget)_shipBtn).SelfInputActive = false;
				((Widget)_delBtn).SelfActive = false;
				ShipKey = null;
				HasShip = false;
				LoadedShip?.Dispose();
				LoadedShip = null;
				// Only the first empty slot switches to the add button; other empty slots keep the
				// bare image button.
				if (AllowAssignment && IsFirstEmpty)
				{
					((Widget)_shipBtn).SelfActive = false;
					((Widget)_addBtn).SelfActive = true;
				}
			}

			private async void OnAddOrChangeClicked(object sender, EventArgs e)
			{
				int totalMoney = _gss._curModeConfigGui.GetPlayerRemainingFunds(_pw);
				// Replacing a ship frees its cost, so 300 remaining plus a 200 ship gives a budget
				// of 500. int.MaxValue means the budget is unlimited and is left unchanged so the
				// addition can't overflow.
				if (HasShip && totalMoney < int.MaxValue)
				{
					totalMoney += ShipCost;
				}
				uint? shipToReplaceKey = ((!HasShip) ? null : ShipKey);
				Range<int> range = _gss._curModeConfigGui.GetShipValueRange(_pw, _index);
				// An unlimited budget opens the plain select mode. The upper bound is the smaller
				// of the budget and the slot's range maximum. A null name means the dialog was
				// dismissed.
				string fileName = await ShipLibraryDialog.Show((totalMoney < int.MaxValue) ? ShipDialogMode.SelectWithBudget : ShipDialogMode.Select, null, range.Min, Mathx.Min(totalMoney, range.Max), _gss._curModeConfigGui.IncludeShipTechsCost());
				if (fileName == null)
				{
					return;
				}
				_gss._shipLoadsInProgress++;
				Ship ship = await Task.Run(() => Ship.TryLoad(fileName, true, 0, true, false, true, false, false, null, default(ObjectID)));
				try
				{
					// The decrement comes first inside the try, so the counter drops even when the
					// load returns null or the ship is rejected.
					_gss._shipLoadsInProgress--;
					if (ship == null)
					{
						return;
					}
					if (!_gss._curModeConfigGui.IsShipLegal(_pw, _index, ship))
					{
						OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"), null);
						return;
					}
					byte[] shipData = null;
					byte[] iconData = null;
					_gss._shipLoadsInProgress++;
					try
					{
						await Task.Run(delegate
						{
							using (MemoryStream memoryStream = new MemoryStream())
							{
								ship.SaveDesign(memoryStream);
								shipData = memoryStream.ToArray();
								// The icon comes from the same file as the design and is fitted
								// into 64x64 PNG bytes to match the slot size.
								using (TextureData iconTexture = TextureData.LoadFrom(fileName))
								{
									using (MemoryStream iconStream = new MemoryStream())
									{
										iconTexture.Resize(64, 64, ResizeMode.Fit);
										iconTexture.SaveTo(iconStream, ImageFileFormat.Png, 0);
										iconData = iconStream.ToArray();
									}
								}
							}
						});
					}
					finally
					{
						_gss._shipLoadsInProgress--;
					}
					// The request goes only to the server. shipToReplaceKey is null for an empty
					// slot and otherwise holds the key of the ship being replaced.
					_gss._requestAddShipRpc.Invoke(_pw.PlayerID, shipToReplaceKey, shipData, iconData, ship.Metadata.PlainShipName, RpcReceivers.Server);
				}
				finally
				{
					// The loaded ship is only used to validate and serialize, so it is disposed on
					// every path once the request is sent or abandoned.
					if (ship != null)
					{
						((IDisposable)ship).Dispose();
					}
				}
			}

			private void OnRemoveClicked(object sender, EventArgs e)
			{
				// ShipKey.Value needs a ship, and the remove button is only made active while
				// HasShip is true.
				_gss._requestRemoveShipRpc.Invoke(_pw.PlayerID, ShipKey.Value, RpcReceivers.Server);
			}
		}
	}
}
