using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// The comm window's trade page: one row per resource the callee trades, with how much it
	/// holds, and buttons to buy one unit at the buy price or sell one at the sell price, as the
	/// simulation's mode prices them.
	/// </summary>
	internal class CommTradeTab
	{
		readonly GameRoot _game;
		readonly Ship _caller;
		readonly Ship _callee;
		readonly Dictionary<ID<ResourceRules>, int> _resources = new();
		readonly Dictionary<ID<ResourceRules>, int> _capacities = new();

		public CommTradeTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee)
		{
			if (pageBox == null) throw new ArgumentNullException(nameof(pageBox));
			_game = game ?? throw new ArgumentNullException(nameof(game));
			_caller = caller ?? throw new ArgumentNullException(nameof(caller));
			_callee = callee ?? throw new ArgumentNullException(nameof(callee));

			pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			((MetaShip)callee).GetTotalTradeResources(_resources, _capacities);
			foreach (ID<ResourceRules> type in _resources.Keys)
			{
				ResourceRules rules = GameApp.Rules.GetResourceRules(type);
				int buyPrice = game.Sim.Mode.GetResourceBuyCost(type, callee.Metadata.PlayerIndex);
				int sellPrice = game.Sim.Mode.GetResourceSellRefund(type, callee.Metadata.PlayerIndex);

				var label = new Label();
				label.TextRenderer.XmlFormatting = true;
				label.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
				pageBox.AddChild(label);

				var buyBtn = new Button { TextProvider = Strings.KeyStringFmt("CommWindow/BuyFmt", buyPrice.ToXmlCostString()), Height = 32 };
				buyBtn.Clicked += (s, e) => _game.NetManager.EnqueueInput(new MPTradeResourceInput(_caller, _callee, type, 1));
				pageBox.AddChild(buyBtn);

				var sellBtn = new Button { TextProvider = Strings.KeyStringFmt("CommWindow/SellFmt", sellPrice.ToXmlCostString()), Height = 32 };
				sellBtn.Clicked += (s, e) => _game.NetManager.EnqueueInput(new MPTradeResourceInput(_caller, _callee, type, -1));
				pageBox.AddChild(sellBtn);

				label.BeforeFrameInput += (s, e) =>
				{
					_resources.Clear();
					_capacities.Clear();
					((MetaShip)_callee).GetTotalTradeResources(_resources, _capacities);
					_resources.TryGetValue(type, out int held);
					label.TextProvider = Strings.KeyStringFmt("CommWindow/TradeResourceFmt", rules.NameKey, held);
					buyBtn.SelfInputActive = held > 0 && (_game.LocalPlayerMoney >= buyPrice || IsFuelOnDebt(_game, type, _game.LocalPlayerIndex));
				};
			}
		}

		/// <summary>FTL fuel may be bought on debt where the mode allows it; other resources only with the money the player has.</summary>
		static bool IsFuelOnDebt(GameRoot game, ID<ResourceRules> type, int playerIndex) => type == GameApp.Rules.FtlFuelResource && game.Sim.Mode.AllowBuyFuelDebt(playerIndex);

		/// <summary>
		/// Moves Amount units of a resource from the callee to the caller for the buy price, or
		/// with a negative Amount the other way for the sell price; only what both ships can give
		/// and take is moved and paid for. What is moved is reported as a trade delivery, by the
		/// caller's first crew member, as crew carrying a trade report theirs.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "TradeResource")]
		internal class MPTradeResourceInput : MPInput
		{
			[Serialize] public Ship Caller { get; private set; }
			[Serialize] public Ship Callee { get; private set; }
			[Serialize] public ID<ResourceRules> ResourceType { get; private set; }
			[Serialize] public int Amount { get; private set; }

			public MPTradeResourceInput(Ship caller, Ship callee, ID<ResourceRules> resourceType, int amount)
			{
				Caller = caller;
				Callee = callee;
				ResourceType = resourceType;
				Amount = amount;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Caller is null || Callee is null || Amount == 0)
					return;

				int buyPrice = game.Sim.Mode.GetResourceBuyCost(ResourceType, Callee.Metadata.PlayerIndex);
				PlayerState player = game.GetPlayerState(playerIndex, true);
				MetaShip caller = Caller;
				MetaShip callee = Callee;

				if (Amount > 0)
				{
					int affordable = buyPrice > 0 && !IsFuelOnDebt(game, ResourceType, playerIndex) ? Math.Min(Amount, player.Money / buyPrice) : Amount;
					int moved = callee.RemoveResources(ResourceType, affordable);
					int taken = caller.AddResources(ResourceType, moved);
					if (taken < moved)
						callee.AddResources(ResourceType, moved - taken);
					player.Money -= taken * buyPrice;
					if (taken > 0 && Caller.Crew.Assigned.Count > 0)
						game.EventHub.OnResourceTradeDelivery(TradeType.Buy, ResourceType, taken, Caller.Crew.Assigned[0], Callee, Caller);
				}
				else
				{
					int moved = caller.RemoveResources(ResourceType, -Amount);
					int taken = callee.AddResources(ResourceType, moved);
					if (taken < moved)
						caller.AddResources(ResourceType, moved - taken);
					player.Money += taken * game.Sim.Mode.GetResourceSellRefund(ResourceType, Callee.Metadata.PlayerIndex);
					if (taken > 0 && Caller.Crew.Assigned.Count > 0)
						game.EventHub.OnResourceTradeDelivery(TradeType.Sell, ResourceType, taken, Caller.Crew.Assigned[0], Caller, Callee);
				}
			}
		}
	}
}
