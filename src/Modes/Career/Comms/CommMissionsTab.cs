/*
 * Shows the missions a callee offers to a caller and lets the player accept them. The constructor
 * takes the callee AI's MissionList for this caller and subscribes to its MissionAdded and
 * MissionRemoved events, so that any change rebuilds the whole page. The handlers are detached
 * when the page is unparented. Each accept button enqueues an MPAcceptMissionInput that carries
 * the mission's position in the list, not the mission itself. Execute fetches the offered list
 * again, checks that the position is in range, and moves that mission from the offer to the
 * career's accepted missions.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// The comm window's page of missions the callee offers: each with its title, objectives and
	/// rewards, and a button that accepts it. The page is rebuilt when the offered list changes.
	/// </summary>
	internal class CommMissionsTab
	{
		readonly ScrollBox _pageBox;
		readonly GameRoot _game;
		readonly Ship _caller;
		readonly Ship _callee;
		readonly MissionList _missions;

		public CommMissionsTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee)
		{
			_pageBox = pageBox ?? throw new ArgumentNullException(nameof(pageBox));
			_game = game ?? throw new ArgumentNullException(nameof(game));
			_caller = caller ?? throw new ArgumentNullException(nameof(caller));
			_callee = callee ?? throw new ArgumentNullException(nameof(callee));

			_pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			_missions = callee.AI.GetProvidedMissions(caller);
			_missions.MissionAdded += OnMissionsChanged;
			_missions.MissionRemoved += OnMissionsChanged;
			// Unsubscribing here means a page that has left the window no longer rebuilds when the
			// callee's list changes.
			_pageBox.Unparented += (s, e) =>
			{
				_missions.MissionAdded -= OnMissionsChanged;
				_missions.MissionRemoved -= OnMissionsChanged;
			};

			Build();
		}

		void OnMissionsChanged(object sender, Mission e) => Build();

		void Build()
		{
			// Build always starts from an empty page. Without the clear, each rebuild would append
			// a second copy of every mission.
			_pageBox.Children.Clear();

			if (_missions.Count == 0)
			{
				_pageBox.AddChild(MakeLabel(Strings.KeyString("CommWindow/NoMissions")));
				return;
			}

			// Both lists are created once and cleared for each mission, so they are reused across
			// the loop.
			var lines = new List<DisplayLine>();
			var rewards = new List<(ITextProvider text, ITextProvider value)>();
			for (int i = 0; i < _missions.Count; i++)
			{
				Mission mission = _missions[i];
				_pageBox.AddChild(MakeLabel(mission.GetTitle()));

				lines.Clear();
				mission.GetDisplayLines(lines);
				foreach (DisplayLine line in lines)
					_pageBox.AddChild(MakeLabel(line.Text));

				rewards.Clear();
				mission.GetRewardDisplayLines(rewards);
				foreach (var (text, value) in rewards)
					_pageBox.AddChild(MakeLabel(new SimpleTextProvider(text.Text + ": " + value.Text)));

				// The loop variable is copied first. A for loop's variable is shared by every
				// iteration, so a lambda that captured i directly would read its final value,
				// which equals Count, for every button.
				int index = i;
				var acceptBtn = new Button { TextProvider = Strings.KeyString("CommWindow/AcceptMission"), Height = 32 };
				// Only the position is sent. Execute resolves it against the offered list as it
				// stands when the input runs.
				acceptBtn.Clicked += (s, e) => _game.NetManager.EnqueueInput(new MPAcceptMissionInput(_caller, _callee, index));
				_pageBox.AddChild(acceptBtn);
			}
		}

		static Label MakeLabel(ITextProvider text)
		{
			var label = new Label { TextProvider = text };
			label.TextRenderer.XmlFormatting = true;
			label.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
			return label;
		}

		/// <summary>
		/// Moves the offered mission at Index from the callee to the player's accepted missions.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "AcceptMission")]
		internal class MPAcceptMissionInput : MPInput
		{
			[Serialize] public Ship Caller { get; private set; }
			[Serialize] public Ship Callee { get; private set; }
			[Serialize] public int Index { get; private set; }

			public MPAcceptMissionInput(Ship caller, Ship callee, int index)
			{
				Caller = caller;
				Callee = callee;
				Index = index;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Caller is null || Callee is null || Callee.AI is null || game.Mode is not CareerGameModeManager career)
					return;

				MissionList offered = Callee.AI.GetProvidedMissions(Caller);
				// An index outside the list does nothing. For example, with two offered missions
				// an Index of 2 is ignored.
				if (Index < 0 || Index >= offered.Count)
					return;

				Mission mission = offered[Index];
				// The mission is removed from the offer before it is accepted, so the same mission
				// cannot be accepted a second time from this list.
				offered.RemoveMission(mission);
				career.AcceptMission(mission);
			}
		}
	}
}
