/*
 * Builds the career log's mission page from the career mode's mission list and tears it down and
 * rebuilds it whenever a mission is added, removed or reports a change. It subscribes to the
 * list's add and remove events and to each listed mission's Changed event, and drops all of these
 * subscriptions once the page box is unparented. Focus buttons ask their line's CanFocus every
 * frame to decide whether they can be clicked.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// The career log's page of accepted missions: each with its title, its objective lines,
	/// which can be clicked to focus them, and its rewards. It is rebuilt when a mission is added,
	/// removed or changes.
	/// </summary>
	internal class MissionLogTab
	{
		readonly ScrollBox _pageBox;
		readonly GameRoot _game;
		readonly MissionList _missions;

		public MissionLogTab(ScrollBox pageBox, GameRoot game)
		{
			_pageBox = pageBox ?? throw new ArgumentNullException(nameof(pageBox));
			_game = game ?? throw new ArgumentNullException(nameof(game));
			// The cast throws if the game is not in career mode, so the tab can only be built
			// there.
			_missions = ((CareerGameModeManager)game.Mode).Missions;

			_pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			_missions.MissionAdded += OnMissionsChanged;
			_missions.MissionRemoved += OnMissionsChanged;
			foreach (Mission mission in _missions)
				mission.Changed += OnMissionChanged;
			// Without this unhooking, the list and every mission would keep rebuilding a page that
			// is no longer shown.
			_pageBox.Unparented += (s, e) =>
			{
				_missions.MissionAdded -= OnMissionsChanged;
				_missions.MissionRemoved -= OnMissionsChanged;
				foreach (Mission mission in _missions)
					mission.Changed -= OnMissionChanged;
			};

			Build();
		}

		void OnMissionsChanged(object sender, Mission mission)
		{
			// Removing first keeps a mission from being hooked twice; it is hooked again only
			// while it is still listed, so added missions are hooked and removed ones unhooked.
			mission.Changed -= OnMissionChanged;
			if (_missions.Contains(mission))
				mission.Changed += OnMissionChanged;
			Build();
		}

		void OnMissionChanged(object sender, EventArgs e) => Build();

		void Build()
		{
			// Every change rebuilds the whole page from scratch rather than updating single rows.
			_pageBox.Children.Clear();

			if (_missions.Count == 0)
			{
				_pageBox.AddChild(MakeLabel(Strings.KeyString("MissionLog/NoMissions")));
				return;
			}

			var lines = new List<DisplayLine>();
			var rewards = new List<(ITextProvider text, ITextProvider value)>();
			foreach (Mission mission in _missions)
			{
				_pageBox.AddChild(MakeLabel(mission.GetTitle()));

				lines.Clear();
				mission.GetDisplayLines(lines);
				foreach (DisplayLine line in lines)
				{
					Label label = MakeLabel(line.Text);
					if (line.State == CompletionState.Completed)
						label.TextRenderer.Color = Garvetix.Gui.WidgetRules.Instance.GoodTextColor;
					else if (line.State == CompletionState.Failed)
						label.TextRenderer.Color = Garvetix.Gui.WidgetRules.Instance.BadTextColor;
					_pageBox.AddChild(label);

					if (line.OnFocused != null)
					{
						DisplayLine focusLine = line;
						var focusBtn = new Button { TextProvider = Strings.KeyString("MissionLog/Focus"), Height = 28 };
						// A line with a null CanFocus counts as focusable.
						focusBtn.BeforeFrameInput += (s, e) => focusBtn.SelfInputActive = focusLine.CanFocus?.Invoke(_game) ?? true;
						focusBtn.Clicked += (s, e) => focusLine.OnFocused(_game);
						_pageBox.AddChild(focusBtn);
					}
				}

				rewards.Clear();
				mission.GetRewardDisplayLines(rewards);
				foreach (var (text, value) in rewards)
					_pageBox.AddChild(MakeLabel(new SimpleTextProvider(text.Text + ": " + value.Text)));
			}
		}

		static Label MakeLabel(ITextProvider text)
		{
			var label = new Label { TextProvider = text };
			label.TextRenderer.XmlFormatting = true;
			label.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
			return label;
		}
	}
}
