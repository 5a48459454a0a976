/*
 * Defines a momentary trigger component for ship parts. The rules name a trigger ID, a command
 * flag, and optionally another trigger component on the same part whose firing should fire this
 * one. Calling Trigger raises Triggered, and an auto trigger is wired to call Trigger, so firings
 * chain from one component to the next. Each trigger registers itself in per-part and per-ship
 * weak tables when it is added to a part and when its part attaches to a ship. GetOnPart and
 * GetAllOnShip read these tables, and removal or detachment throws if the matching registration is
 * absent.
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
	[SerialDerivedType(TypeName = "UITrigger")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartUITriggerRules : OperationalPartComponentRules
	{
		[Serialize, PortableHash]
		public ID<PartTriggerGuiRules> TriggerID;

		[Serialize(Optional = true), PortableHash]
		public bool RequiresCommand = true;

		/// <summary>
		/// ID of an IPartComponentTrigger on the same part; it is resolved when this component is
		/// added to that part.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AutoTrigger;

		public override PartComponent CreateComponent()
			=> new PartUITrigger(this);
	}

	class PartUITrigger : OperationalPartComponent, IPartComponentTrigger
	{
		public new PartUITriggerRules Rules { get; }

		private IPartComponentTrigger _autoTrigger;

		public event EventHandler<EventArgs> Triggered;

		/// <summary>
		/// Each part holds at most one trigger per ID, because Dictionary.Add in OnAddedToPart2
		/// throws on a duplicate.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartTriggerGuiRules>, PartUITrigger>> s_partUITriggers
			= new ConditionalWeakTable<Part, Dictionary<ID<PartTriggerGuiRules>, PartUITrigger>>();

		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartTriggerGuiRules>, List<PartUITrigger>>> s_shipUITriggers
			= new ConditionalWeakTable<Ship, Dictionary<ID<PartTriggerGuiRules>, List<PartUITrigger>>>();

		public PartUITrigger(PartUITriggerRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		public void Trigger()
			=> Triggered?.Invoke(this, EventArgs.Empty);

		public static PartUITrigger GetOnPart(Part part, ID<PartTriggerGuiRules> triggerID)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			// Returns null when the part has no triggers or none with this ID.
			if (s_partUITriggers.TryGetValue(part, out var triggerDict) && triggerDict.TryGetValue(triggerID, out var trigger))
				return trigger;
			return null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartTriggerGuiRules> triggerID, ICollection<PartUITrigger> triggers)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (triggers == null)
				throw new ArgumentNullException(nameof(triggers));

			// Appends to the caller's collection without clearing it. The ship's list is copied
			// element by element, so the caller never holds the internal list.
			if (s_shipUITriggers.TryGetValue(ship, out var shipTriggerDict) && shipTriggerDict.TryGetValue(triggerID, out var shipTriggers))
			{
				for (int i = 0; i < shipTriggers.Count; i++)
					triggers.Add(shipTriggers[i]);
			}
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			if (Rules.AutoTrigger.HasValue)
			{
				// Resolved here rather than in the constructor because the lookup needs the owning
				// part.
				_autoTrigger = part.GetComponent<IPartComponentTrigger>(Rules.AutoTrigger.Value);
				_autoTrigger.Triggered += OnAutoTriggered;
			}

			var triggerDict = s_partUITriggers.GetValue(part, _
				=> new Dictionary<ID<PartTriggerGuiRules>, PartUITrigger>());
			triggerDict.Add(Rules.TriggerID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if (_autoTrigger != null)
			{
				// Unsubscribing stops a removed trigger from firing when the source trigger fires.
				_autoTrigger.Triggered -= OnAutoTriggered;
				_autoTrigger = null;
			}

			if (!s_partUITriggers.TryGetValue(part, out var triggerDict) || !triggerDict.Remove(Rules.TriggerID))
				throw new InvalidOperationException("Wasn't associated with the part.");
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var shipTriggerDict = s_shipUITriggers.GetValue(ship, _
				=> new Dictionary<ID<PartTriggerGuiRules>, List<PartUITrigger>>());
			if (!shipTriggerDict.TryGetValue(Rules.TriggerID, out var shipTriggers))
				shipTriggerDict.Add(Rules.TriggerID, shipTriggers = new List<PartUITrigger>());
			shipTriggers.Add(this);
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if (!s_shipUITriggers.TryGetValue(ship, out var shipTriggerDict)
				|| !shipTriggerDict.TryGetValue(Rules.TriggerID, out var shipTriggers)
				|| !shipTriggers.Remove(this))
			{
				throw new InvalidOperationException("Wasn't associated with the ship.");
			}

			// Dropping the empty list removes the ID from the ship dictionary, so only IDs with
			// live triggers remain as keys.
			if (shipTriggers.Count == 0)
				shipTriggerDict.Remove(Rules.TriggerID);
		}

		private void OnAutoTriggered(object sender, EventArgs e)
			=> Trigger();
	}
}
