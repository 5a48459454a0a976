/*
 * Builds a crew hiring page inside the comm window's scroll box and keeps it current. The
 * constructor adds an info label and a hire button, then hooks OnUpdatingUIState to run before
 * each frame's input, so the counts and the button's enabled state are refreshed every frame
 * rather than on events. A click does not change any state directly: it enqueues an
 * MPHireCrewInput, and that input's Execute checks the same conditions again against the sending
 * player's state before it moves a crew member and takes the money.
 */
using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// The comm window's page for hiring crew from the callee: how many it has and the caller can
	/// take, and a button that hires one crew member for the rules' hire cost.
	/// </summary>
	internal class CommHireTab
	{
		readonly GameRoot _game;
		readonly Ship _caller;
		readonly Ship _callee;
		readonly Label _infoLbl;
		readonly Button _hireBtn;

		int HireCost => GameApp.Rules.CareerMode.CrewHireCost;

		public CommHireTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee)
		{
			if (pageBox == null) throw new ArgumentNullException(nameof(pageBox));
			_game = game ?? throw new ArgumentNullException(nameof(game));
			_caller = caller ?? throw new ArgumentNullException(nameof(caller));
			_callee = callee ?? throw new ArgumentNullException(nameof(callee));

			pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			_infoLbl = new Label();
			_infoLbl.TextRenderer.XmlFormatting = true;
			_infoLbl.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
			pageBox.AddChild(_infoLbl);

			_hireBtn = new Button { TextProvider = Strings.KeyStringFmt("CommWindow/HireCrewFmt", HireCost.ToXmlCostString()), Height = 32 };
			_hireBtn.Clicked += async (s, e) =>
			{
				// The input is enqueued only when ValidateRehireDebt returns true for the hire
				// cost and the caller.
				if (await _game.Gui.ValidateRehireDebt(HireCost, _caller))
					_game.NetManager.EnqueueInput(new MPHireCrewInput(_caller, _callee));
			};
			pageBox.AddChild(_hireBtn);

			pageBox.BeforeFrameInput += OnUpdatingUIState;
		}

		void OnUpdatingUIState(object sender, EventArgs e)
		{
			MetaShip caller = _caller;
			MetaShip callee = _callee;
			_infoLbl.Text = Strings.FormatText("CommWindow/HireCrewInfoFmt", callee.CrewCount, caller.CrewCount, caller.CrewCapacity);
			// The button is enabled only when all three hold. For example, a caller with 5 of 5
			// crew, or a callee with 0 crew, gives a disabled button whatever the money. This
			// checks the local player's money, while Execute checks the money of the player who
			// sent the input.
			_hireBtn.SelfInputActive = callee.CrewCount > 0 && caller.CrewCount < caller.CrewCapacity && _game.LocalPlayerMoney >= HireCost;
		}

		/// <summary>
		/// Moves one crew member from the callee to the caller and charges the hire cost, when all
		/// three are still possible.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "HireCrew")]
		internal class MPHireCrewInput : MPInput
		{
			[Serialize] public Ship Caller { get; private set; }
			[Serialize] public Ship Callee { get; private set; }

			public MPHireCrewInput(Ship caller, Ship callee)
			{
				Caller = caller;
				Callee = callee;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Caller is null || Callee is null)
					return;

				MetaShip caller = Caller;
				MetaShip callee = Callee;
				PlayerState player = game.GetPlayerState(playerIndex, true);
				int cost = GameApp.Rules.CareerMode.CrewHireCost;
				// State may have changed between the click and this point, so the checks are
				// repeated here. Failing any of them makes the input do nothing.
				if (callee.CrewCount <= 0 || caller.CrewCount >= caller.CrewCapacity || player.Money < cost)
					return;

				var souls = new Queue<CrewSoul>();
				// The removed crew souls are collected in the queue and handed to AddCrew. The
				// cost is deducted only when RemoveCrew and AddCrew both report more than zero.
				if (callee.RemoveCrew(1, souls) > 0 && caller.AddCrew(souls) > 0)
					player.Money -= cost;
			}
		}
	}
}
