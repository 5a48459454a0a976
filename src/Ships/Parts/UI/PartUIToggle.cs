/*
 * Defines a multi-choice toggle component for ship parts. The rules give a default mode, an
 * optional set of modes that count as on, whether the value is remembered in ship metadata, and
 * optional trigger components on the same part that switch the toggle on or off. The rules also
 * answer blueprint queries through a lookup function, falling back to Default. Setting Mode
 * records PrevMode, updates the ship's remembered states, raises ModeChanged, and raises
 * IsToggledOnChanged when the on state flips. On attaching to a ship, the component registers
 * itself in per-ship weak tables and restores a remembered mode; after attaching, the game mode
 * may replace that mode with a valid choice.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UIToggle")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartUIToggleRules : OperationalPartComponentRules, IBlueprintComponentMode, IBlueprintComponentToggle
	{
		[Serialize, PortableHash]
		public ID<PartToggleGuiRules> ToggleID;

		[Serialize, PortableHash]
		public int Default;

		[Serialize(Optional = true), PortableHash]
		public List<int> AvailableChoices;

		/// <summary>
		/// When null, any nonzero mode counts as on; when set, only the listed modes do. With [2,
		/// 3], mode 1 is off and mode 3 is on.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public List<int> ToggledOnChoices;

		[Serialize(Optional = true), PortableHash]
		public bool RememberValue = true;

		[Serialize(Optional = true), PortableHash]
		public bool RequiresCommand = true;

		[Serialize(Optional = true), PortableHash]
		public bool AlwaysAllowInBuildMode = true;

		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AutoOnTrigger;

		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AutoOffTrigger;

		public override PartComponent CreateComponent()
			=> new PartUIToggle(this);

		public int GetBlueprintMode(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
		{
			if (getToggleMode == null)
				throw new ArgumentNullException(nameof(getToggleMode));

			// A null result from the lookup means no stored choice, so Default is used.
			return getToggleMode(ToggleID) ?? Default;
		}

		public bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
		{
			if (getToggleMode == null)
				throw new ArgumentNullException(nameof(getToggleMode));

			int mode = getToggleMode(ToggleID) ?? Default;
			// Applies the same on rule as IsToggleOn, but to the looked-up or default mode instead
			// of a live component's mode.
			return ToggledOnChoices?.Contains(mode) ?? mode != 0;
		}
	}

	class PartUIToggle : OperationalPartComponent, IPartComponentToggle, IPartComponentMode
	{
		private int p_mode;

		public new PartUIToggleRules Rules { get; }

		[Serialize(Optional = true)]
		public int Mode
		{
			get => p_mode;
			set
			{
				if (value != p_mode)
				{
					// Captured before p_mode changes, so the comparison at the end of the setter
					// can detect a flip of the on state.
					bool wasOn = IsToggleOn;

					PrevMode = p_mode;
					p_mode = value;

					if (Ship != null && Rules.RememberValue)
					{
						// The key pairs the part's save data with the toggle ID. Only non-default
						// values are stored, so a missing entry means Default when the value is
						// restored in OnPartAttaching.
						var key = (new Blueprints.PartSaveData(Part), Rules.ToggleID);
						if (value == Rules.Default)
							Ship.Metadata.PartUIToggleStates.Remove(key);
						else
							Ship.Metadata.PartUIToggleStates[key] = value;
					}

					// ModeChanged fires on every change. IsToggledOnChanged fires only on a flip:
					// with ToggledOnChoices [2, 3], going from 2 to 3 raises only ModeChanged.
					// Both events fire after the metadata update.
					ModeChanged?.Invoke(this, EventArgs.Empty);

					if (wasOn != IsToggleOn)
						IsToggledOnChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Starts at 0 and changes only inside the Mode setter.
		/// </summary>
		public int PrevMode { get; private set; }

		public bool IsToggleOn
			=> Rules.ToggledOnChoices?.Contains(Mode) ?? Mode != 0;

		public override bool HasSaveState => true;

		private IPartComponentTrigger _autoOnTrigger, _autoOffTrigger;

		public event EventHandler<EventArgs> ModeChanged;
		public event EventHandler<EventArgs> IsToggledOnChanged;
		/// <summary>
		/// The interface event shares IsToggledOnChanged's handler list, so subscribing through
		/// either name receives the same notifications.
		/// </summary>
		event EventHandler<EventArgs> IPartComponentToggle.ToggleChanged
		{
			add => IsToggledOnChanged += value;
			remove => IsToggledOnChanged -= value;
		}
		/// <summary>
		/// Mode changes apply at once, so the anticipated on state is the current one.
		/// </summary>
		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartToggleGuiRules>, PartUIToggle>> s_partUIToggles
			= new ConditionalWeakTable<Part, Dictionary<ID<PartToggleGuiRules>, PartUIToggle>>();

		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartToggleGuiRules>, List<PartUIToggle>>> s_shipUIToggles
			= new ConditionalWeakTable<Ship, Dictionary<ID<PartToggleGuiRules>, List<PartUIToggle>>>();

		public PartUIToggle(PartUIToggleRules rules) : base(rules)
		{
			Rules = rules;
			// Goes through the setter. With Default 0 it matches p_mode's initial 0, so nothing
			// changes and PrevMode stays 0.
			Mode = rules.Default;
		}

		public static PartUIToggle GetOnPart(Part part, ID<PartToggleGuiRules> toggleID)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			if (s_partUIToggles.TryGetValue(part, out var toggleDict) && toggleDict.TryGetValue(toggleID, out var toggle))
				return toggle;
			return null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartToggleGuiRules> toggleID, ICollection<PartUIToggle> toggles)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (toggles == null)
				throw new ArgumentNullException(nameof(toggles));

			if (s_shipUIToggles.TryGetValue(ship, out var shipToggleDict) && shipToggleDict.TryGetValue(toggleID, out var shipToggles))
			{
				for (int i = 0; i < shipToggles.Count; i++)
					toggles.Add(shipToggles[i]);
			}
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			if (Rules.AutoOnTrigger.HasValue)
			{
				// The trigger must be a component of this same part. Its lookup and subscription
				// happen before the toggle registers itself in the part table.
				_autoOnTrigger = part.GetComponent<IPartComponentTrigger>(Rules.AutoOnTrigger.Value);
				_autoOnTrigger.Triggered += OnAutoOnTriggered;
			}

			if (Rules.AutoOffTrigger.HasValue)
			{
				_autoOffTrigger = part.GetComponent<IPartComponentTrigger>(Rules.AutoOffTrigger.Value);
				_autoOffTrigger.Triggered += OnAutoOffTriggered;
			}

			var toggleDict = s_partUIToggles.GetValue(part, _
				=> new Dictionary<ID<PartToggleGuiRules>, PartUIToggle>());
			toggleDict.Add(Rules.ToggleID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			// Unsubscribing stops a removed toggle from reacting to triggers, and clearing the
			// fields drops the references to them.
			if (_autoOnTrigger != null)
			{
				_autoOnTrigger.Triggered -= OnAutoOnTriggered;
				_autoOnTrigger = null;
			}
			if (_autoOffTrigger != null)
			{
				_autoOffTrigger.Triggered -= OnAutoOffTriggered;
				_autoOffTrigger = null;
			}

			if (!s_partUIToggles.TryGetValue(part, out var toggleDict) || !toggleDict.Remove(Rules.ToggleID))
				throw new InvalidOperationException("Wasn't associated with the part.");
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var shipToggleDict = s_shipUIToggles.GetValue(ship, _ => new Dictionary<ID<PartToggleGuiRules>, List<PartUIToggle>>());
			if (!shipToggleDict.TryGetValue(Rules.ToggleID, out var shipToggles))
				shipToggleDict.Add(Rules.ToggleID, shipToggles = new List<PartUIToggle>());
			shipToggles.Add(this);

			// Runs after registration and only when RememberValue is set. A stored mode goes
			// through the setter, so events fire and the metadata entry is written back with the
			// same value.
			if (Rules.RememberValue
				&& ship.Metadata.PartUIToggleStates.TryGetValue((new Blueprints.PartSaveData(Part), Rules.ToggleID), out int mode))
			{
				Mode = mode;
			}
		}

		protected sealed override void OnPartAttached()
		{
			// Skipped when there is no Game. When the game mode returns null, the current mode is
			// kept; otherwise the setter applies the returned choice, doing nothing if it equals
			// the current mode.
			if (Game?.Mode.GetValidToggleChoice(Part.Rules, Rules.ToggleID, Mode, Ship) is int mode)
				Mode = mode;
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if (!s_shipUIToggles.TryGetValue(ship, out var shipToggleDict)
				|| !shipToggleDict.TryGetValue(Rules.ToggleID, out var shipToggles)
				|| !shipToggles.Remove(this))
			{
				throw new InvalidOperationException("Wasn't associated with the ship.");
			}

			if (shipToggles.Count == 0)
				shipToggleDict.Remove(Rules.ToggleID);
		}

		private void OnAutoOnTriggered(object sender, EventArgs e)
		{
			if (!IsToggleOn)
				Mode = Rules.ToggledOnChoices?[0] ?? 1;
		}

		private void OnAutoOffTriggered(object sender, EventArgs e)
		{
			if (IsToggleOn)
			{
				if (Rules.ToggledOnChoices != null)
				{
					// Scans upward from 0 for the first mode not in ToggledOnChoices: [0, 1] gives
					// 2, and [1, 2] gives 0. Because the list is finite, some mode is always free.
					for (int mode = 0; ; mode++)
					{
						if (!Rules.ToggledOnChoices.Contains(mode))
						{
							Mode = mode;
							break;
						}
					}
				}
				else
					Mode = 0;
			}
		}
	}
}
