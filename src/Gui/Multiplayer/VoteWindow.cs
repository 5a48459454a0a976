using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Gui.Multiplayer
{
	/// <summary>
	/// A vote of the human players of a multiplayer game, shown as a floating window on every peer.
	/// It is opened where an input runs on every peer, so every peer holds the same vote under the
	/// same ID; each player's answer travels as an MPPlayerVoteInput and is counted on every peer.
	/// The player who asked for the vote counts as voting yes.
	/// </summary>
	internal class VoteWindow : WindowBox
	{
		public enum VoteMode
		{
			/// <summary>Passes when every human player votes yes, and fails on the first no.</summary>
			Unanimous,
		}

		public enum VoteResult
		{
			Passed,
			Failed,
		}

		/// <summary>
		/// One player's answer to the vote with the ID.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "PlayerVote")]
		internal class MPPlayerVoteInput : MPInput
		{
			[Serialize]
			public CommandID VoteID { get; private set; }

			[Serialize]
			public bool Vote { get; private set; }

			private MPPlayerVoteInput() { }

			public MPPlayerVoteInput(CommandID voteID, bool vote)
			{
				VoteID = voteID;
				Vote = vote;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (game.Gui.OngoingVotes.TryGetValue(VoteID, out VoteWindow window))
					window.RecordVote(playerID, Vote);
			}

			public override void ExecuteLocalImmediate(GameRoot game)
			{
				// The local answer counts at once, so the window can show it before the tick.
				if (game.Gui.OngoingVotes.TryGetValue(VoteID, out VoteWindow window))
					window.RecordVote(game.NetManager.LocalPlayerID, Vote);
			}
		}

		private readonly GameRoot _game;
		private readonly CommandID _voteID;
		private readonly VoteMode _mode;
		private readonly Dictionary<MessengerID, bool> _votes = new();
		private readonly TaskCompletionSource<VoteResult> _result = new();
		private readonly Button _yesBtn;
		private readonly Button _noBtn;
		private readonly Label _statusLbl;

		private VoteWindow(GameRoot game, CommandID voteID, VoteMode mode, string prompt, MessengerID initiator)
			: base(WidgetRules.Instance.FixedWindowBox)
		{
			_game = game;
			_voteID = voteID;
			_mode = mode;
			_votes[initiator] = true;

			TitleTextProvider = Strings.KeyString("Multiplayer/VoteTitle");
			AnchorRect = AnchorPresets.TopCenter;
			Width = 450f;
			Height = 200f;
			Location = new Vector2(-Width / 2f, 100f);
			ResizeController.SelfActive = false;
			CloseButton.SelfActive = false;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10f);
			Children.WidgetPadding = new Vector2(10f);

			var promptLbl = new Label { Text = prompt };
			promptLbl.TextRenderer.XmlFormatting = true;
			promptLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			AddChild(promptLbl);

			_statusLbl = new Label();
			_statusLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			AddChild(_statusLbl);

			var buttons = new LayoutBox();
			buttons.NineSlice.Flags = NineSliceFlags.None;
			buttons.DockMode = DockMode.Bottom;
			buttons.Height = 50f;
			buttons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterBottom;
			buttons.Children.WidgetPadding = new Vector2(10f);
			buttons.Children.BorderPadding = new Borders(10f);
			DockedChildren.Add(buttons);

			_yesBtn = new Button(WidgetRules.Instance.GoodButton) { TextProvider = Strings.KeyString("Multiplayer/VoteYes"), Width = 120f };
			_yesBtn.Clicked += (_, _) => SendVote(true);
			buttons.AddChild(_yesBtn);
			_noBtn = new Button(WidgetRules.Instance.BadButton) { TextProvider = Strings.KeyString("Multiplayer/VoteNo"), Width = 120f };
			_noBtn.Clicked += (_, _) => SendVote(false);
			buttons.AddChild(_noBtn);

			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);

			this.BeforeInputWhileActive(OnUpdatingUIState);
		}

		/// <summary>
		/// Opens the vote and completes once it has passed or failed.
		/// </summary>
		public static Task<VoteResult> ShowVote(GameRoot game, CommandID voteID, VoteMode mode, string prompt, MessengerID initiator)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (prompt == null)
				throw new ArgumentNullException(nameof(prompt));

			var window = new VoteWindow(game, voteID, mode, prompt, initiator);
			game.Gui.OngoingVotes.Add(voteID, window);
			game.Gui.FloatingWindows.AddChild(window);
			window.SelfRenderingDeactivated += (_, _) => game.Gui.FloatingWindows.Children.Remove(window);
			window.CheckResult();
			return window._result.Task;
		}

		private void SendVote(bool vote)
		{
			_game.NetManager.EnqueueInput(new MPPlayerVoteInput(_voteID, vote));
		}

		private void RecordVote(MessengerID playerID, bool vote)
		{
			if (_result.Task.IsCompleted)
				return;
			_votes[playerID] = vote;
			CheckResult();
		}

		private void CheckResult()
		{
			if (_result.Task.IsCompleted)
				return;
			// Only the human players still in the game are asked; a player who leaves no longer
			// holds the vote up.
			IEnumerable<MessengerID> voters = _game.HumanPlayersByID.Keys;
			switch (_mode)
			{
				case VoteMode.Unanimous:
					if (voters.Any(p => _votes.TryGetValue(p, out bool v) && !v))
						Finish(VoteResult.Failed);
					else if (voters.All(p => _votes.TryGetValue(p, out bool v) && v))
						Finish(VoteResult.Passed);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private void Finish(VoteResult result)
		{
			_game.Gui.OngoingVotes.Remove(_voteID);
			SelfActive = false;
			_result.TrySetResult(result);
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			CheckResult();
			bool hasVoted = _votes.ContainsKey(_game.NetManager.LocalPlayerID);
			_yesBtn.SelfInputActive = !hasVoted;
			_noBtn.SelfInputActive = !hasVoted;
			int voters = _game.HumanPlayersByID.Count;
			int yes = _game.HumanPlayersByID.Keys.Count(p => _votes.TryGetValue(p, out bool v) && v);
			_statusLbl.Text = Strings.FormatText("Multiplayer/VoteStatusFmt", yes, voters);
		}
	}
}
