/*
 * Draws a debug window for the single part selected in the simulation, rebuilt on every quick-GUI
 * callback. It shows basic info with editable health and flags, buffs with their providers, and
 * components through DoExpandableComponentGui. Collapsible sections come from Expandable, which
 * builds a nested static key path so each section keeps its own expanded state. GetLastTriggerTime
 * subscribes to a trigger on its first query and records the clock time of each later firing in a
 * weak table.
 */
using Garvetix.Game;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts
{
	class PartDebugger : QuickWindowBox
	{
		/// <summary>
		/// The table holds triggers weakly, so entries do not keep them alive. Wrapper boxes Time
		/// so the event handler can update the stored value in place.
		/// </summary>
		static readonly ConditionalWeakTable<IPartComponentTrigger, Wrapper<Time>> s_lastTriggerTimes = new();

		/// <summary>
		/// Dotted path of the Expandable sections currently being drawn, and null outside any of
		/// them. For example, a component "gun" inside "components" gives ".components.gun".
		/// </summary>
		static string? s_expandKey;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;

		public PartDebugger(GameRoot game)
			:base(null)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));

			TitleText = "Part Debugger";
			Location = new(100, 100);
			Size = new(500, 500);

			Children.BorderPadding = new(5, 0, 5, 0);

			// Hooks OnQuickGui into the static GUI callback, so the window redraws on every GUI
			// pass.
			QuickWidgetManager.Callback += OnQuickGui;

		}

		void OnQuickGui(QuickGui gui)
		{
			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			using (gui.PushModifiers(
				QuickWidgetModifiers.TextAlignLeft,
				QuickWidgetModifiers.XmlFormatting,
				QuickWidgetModifiers.BlockOtherInputWhileFocused))
			{
				// Returns early unless exactly one part is selected, so the sections below never
				// see a null part.
				Part? part = Sim.PlayerInput.GetSingleSelectedPart();
				if (part is null)
				{
					gui.Label("Select a single part.");
					return;
				}

				gui.Label($"ID: {part.Rules.ID}", QuickWidgetModifiers.Bold);
				Expandable(gui, "Basic Info", "info", () =>
				{
					gui.Label($"<white>Location:</white> {part.Location}");
					gui.Label($"<white>Rotation:</white> {part.Rotation}");
					gui.Label($"<white>FlipX:</white> {part.FlipX}");
					gui.Label($"<white>Rect:</white> {part.Rect}");
					gui.Label($"<white>Physical Rect:</white> {part.PhysicalRect}");
					// The float cast avoids integer division: for example, health 30 of 120 gives
					// 25% rather than 0.
					using(gui.InlineLabelLayout($"<white>Health:</white> {part.Health}/{part.Rules.MaxHealth} ({(float)part.Health / part.Rules.MaxHealth * 100:0}%)", 70))
					{
						// The edited value is written straight back to the part on every frame.
						part.Health = gui.Int32EditField(part.Health);
					}
					using (gui.InlineSmallLabelLayout($"<white>Flags:</white> "))
					{
						part.Flags = gui.EnumDropList(part.Flags);
					}
				});
				// Buffs may be null, and the header then shows a count of 0.
				Expandable(gui, $"Buffs ({part.Buffs?.Count ?? 0})", "buffs", () =>
				{
					if (part.Buffs is not null)
					{
						foreach ((BuffType bt, float v) in part.Buffs)
						{
							gui.Label($"<white>{bt.BuffID}:</white> {v}");
							using (TempList<PartBuffProvider> providers = TempList<PartBuffProvider>.Alloc())
							{
								part.GetBuffProviders(bt, providers);
								foreach (PartBuffProvider pbp in providers)
								{
									gui.Label($"  <white>{pbp.Part}:</white> {pbp.GetProvidedValueFor(part)}");
								}
							}
						}
					}
				});
				Expandable(gui, $"Components ({part.Components.Count})", "components", () =>
				{
					foreach (PartComponent pc in part.Components)
					{
						// Only components attached to a ship are listed.
						if (pc.Ship is not null)
						{
							DoExpandableComponentGui(gui, pc);
						}
					}
				});
			}
		}

		public static void DoExpandableComponentGui(QuickGui gui, PartComponent? pc, string? prefix = null)
		{
			if (gui is null)
			{
				throw new ArgumentNullException(nameof(gui));
			}

			if(!string.IsNullOrEmpty(prefix))
			{
				// The reassigned prefix also becomes part of the expand key below, markup
				// included.
				prefix = $"<white>{prefix}:</white> ";
			}
			if (pc is not null)
			{
				// Only the two operational component types get a check or cross mark; any other
				// component gets an empty string.
				string enabled = pc switch
				{
					OperationalPartComponent op
						=> op.IsOperational ? "<good>✔</good> " : "<bad>✖</bad> ",
					OperationalChainablePartComponent oc
						=> oc.IsOperational ? "<good>✔</good> " : "<bad>✖</bad> ",
					_ => ""
				};

				string label = $"{prefix}{enabled}{pc.Rules.ID} <gray>({pc.Rules.TypeID})</gray>";
				string extra = pc.GetDebuggerInlineInfo();
				if(!string.IsNullOrEmpty(extra))
				{
					label += " => " + extra;
				}

				Expandable(gui, label, pc.Rules.ID + prefix,
					() => pc.DoExpandedDebugGui(gui));
			}
			else
			{
				gui.Label($"{prefix}NONE");
			}
		}

		/// <summary>
		/// Gets the time at which the <paramref name="trigger"/> was last triggered,
		/// or <see cref="Time.MinValue"/> if it has not been triggered since it was first queried.
		/// </summary>
		/// <param name="trigger">The trigger to get the last trigger time of.</param>
		/// <returns>
		/// The last time the <paramref name="trigger"/> was triggered, or
		/// <see cref="Time.MinValue"/>.
		/// </returns>
		public static Time GetLastTriggerTime(IPartComponentTrigger trigger)
		{
			// A trigger's first query stores MinValue and subscribes, so firings before that first
			// query are never recorded.
			if (!s_lastTriggerTimes.TryGetValue(trigger, out Wrapper<Time>? time))
			{
				Wrapper<Time> newTime = new Wrapper<Time>(Time.MinValue);
				s_lastTriggerTimes.Add(trigger, newTime);
				trigger.Triggered += (_, _) =>
				{
					newTime.Value = App.Clock.Time;
				};
				time = newTime;
			}
			return time.Value;
		}

		static void Expandable(QuickGui gui, string labelText, string expandKey, Action doGui)
		{
			string? prev = s_expandKey;
			// Concatenation treats null as empty, so a top-level "info" section yields ".info".
			s_expandKey += '.' + expandKey;

			// The variable is keyed by the full path, so the expanded flag persists across frames
			// for each section.
			QuickVar<bool> shown = gui.GetVariable<bool>(s_expandKey + ".expanded");
			using (gui.LayoutRegion(null,
				QuickWidgetModifiers.Height(28),
				QuickWidgetModifiers.DisableAutoHeight))
			{
				shown.Value = gui.ToggleButton(ToggleButton.Style.Check, "", shown,
					QuickWidgetModifiers.PercentileRect(0, 0, 100, 100));
				// The label covers the same rect as the toggle, and the leading spaces keep its
				// text clear of the checkbox.
				gui.Label("       " + labelText,
					QuickWidgetModifiers.PercentileRect(0, 0, 100, 100),
					QuickWidgetModifiers.XmlFormatting);
			}
			if(shown)
			{
				using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom,
					QuickWidgetModifiers.BorderPadding(24, 0, 0, 0)))
				{
					doGui();
				}
			}

			// Restoring the previous path keeps sibling sections from inheriting this section's
			// key.
			s_expandKey = prev;
		}
	}
}
