/*
 * Lists techs the player can buy on a comm page and performs the purchase through a network input.
 * Build walks Rules.Techs in order and shows every tech that is not yet unlocked and whose
 * prerequisites are met. The page is rebuilt on each TechUnlocked event, so a bought tech
 * disappears and techs that depend on it can appear. The list is the career's game-wide tech
 * state, and the callee is used only as the Seller carried by MPBuyTechInput. Execute checks the
 * tech again and deducts its cost before unlocking it.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Ships;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// The comm window's page of techs for sale: every tech not yet unlocked whose prerequisites
	/// are, with its cost and a buy button that is enabled while the player can pay.
	/// </summary>
	internal class CommTechsTab
	{
		readonly ScrollBox _pageBox;
		readonly GameRoot _game;
		readonly Ship _callee;

		/// <summary>
		/// This cast throws if the game mode is not the career mode.
		/// </summary>
		CareerGameModeManager Career => (CareerGameModeManager)_game.Mode;

		public CommTechsTab(ScrollBox pageBox, GameRoot game, Ship callee)
		{
			_pageBox = pageBox ?? throw new ArgumentNullException(nameof(pageBox));
			_game = game ?? throw new ArgumentNullException(nameof(game));
			_callee = callee ?? throw new ArgumentNullException(nameof(callee));

			_pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Career.Techs.TechUnlocked += OnTechUnlocked;
			_pageBox.Unparented += (s, e) => Career.Techs.TechUnlocked -= OnTechUnlocked;

			Build();
		}

		void OnTechUnlocked(object sender, ID<TechRules> e) => Build();

		void Build()
		{
			_pageBox.Children.Clear();

			// Where is lazy, so the filter is evaluated as the foreach runs, against the tech
			// state at that moment.
			var techs = Career.Rules.Techs.Where(t => !Career.Techs.IsTechUnlocked(t.ID) && Career.Techs.HasPrerequisites(t));
			foreach (TechRules tech in techs)
			{
				var label = new Label { TextProvider = Strings.KeyStringFmt("CommWindow/TechFmt", tech.NameKey, tech.Cost.ToXmlCostString()) };
				label.TextRenderer.XmlFormatting = true;
				label.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
				label.ToolTips.TextProvider = tech.DescriptionKey;
				_pageBox.AddChild(label);

				var buyBtn = new Button { TextProvider = Strings.KeyString("CommWindow/BuyTech"), Height = 32 };
				// This check runs every frame and tests money only, since prerequisites were
				// already checked when the page was built.
				buyBtn.BeforeFrameInput += (s, e) => buyBtn.SelfInputActive = _game.LocalPlayerMoney >= tech.Cost;
				// A foreach variable is fresh in each iteration, so every button captures its own
				// tech.
				buyBtn.Clicked += (s, e) => _game.NetManager.EnqueueInput(new MPBuyTechInput(_callee, tech.ID));
				_pageBox.AddChild(buyBtn);
			}
		}

		/// <summary>
		/// Pays for a tech and unlocks it, when the seller still offers techs and the buyer can
		/// pay.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "BuyTech")]
		internal class MPBuyTechInput : MPInput
		{
			[Serialize] public Ship Seller { get; private set; }
			[Serialize] public ID<TechRules> Tech { get; private set; }

			public MPBuyTechInput(Ship seller, ID<TechRules> tech)
			{
				Seller = seller;
				Tech = tech;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Seller is null || game.Mode is not CareerGameModeManager career)
					return;
				// An unknown ID or a tech that is already unlocked makes the input do nothing.
				// This means two buy inputs for the same tech charge only once, because the second
				// one finds it unlocked.
				if (career.Techs.IsTechUnlocked(Tech) || !career.Rules.TechsByID.TryGetValue(Tech, out var tech))
					return;

				PlayerState buyer = game.GetPlayerState(playerIndex, true);
				// The money of the player who sent the input is checked here. For example, with a
				// cost of 300 and money of 250, nothing happens.
				if (buyer.Money < tech.Cost || !career.Techs.HasPrerequisites(tech))
					return;

				buyer.Money -= tech.Cost;
				career.Techs.UnlockTech(Tech);
			}
		}
	}
}
