/*
 * Defines a targeter UI component for ship parts, built from rules that name a targeter ID, a
 * command flag and one or more weapons. Each component registers itself in two static weak tables.
 * One is per part and maps a targeter ID to a single component; it is filled when the component is
 * added to a part. The other is per ship and maps a targeter ID to a list of components; it is
 * filled when the part attaches to a ship. GetOnPart and GetAllOnShip read these tables. The
 * removal hooks undo each registration and throw if it was never made, so add and attach must come
 * before remove and detach.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UITargeter")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartUITargeterRules : OperationalPartComponentRules
	{
		[Serialize, PortableHash]
		public ID<PartTargeterGuiRules> TargeterID;

		[Serialize(Optional = true), PortableHash]
		public bool RequiresCommand = true;

		/// <summary>
		/// Not marked Serialize, so the constructor fills it from the Weapon and Weapons paths, but
		/// it still takes part in the portable hash.
		/// </summary>
		[PortableHash]
		public readonly List<ID<PartComponentRules>> Weapons = new List<ID<PartComponentRules>>();

		[GenericConstructor]
		public PartUITargeterRules(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);

			// Both keys are accepted and combined in order: Weapon = A with Weapons = [B, C] gives
			// [A, B, C]. Duplicates are kept.
			if (reader.HasValueAt("Weapon"))
				Weapons.Add(reader.ReadFromPath<ID<PartComponentRules>>("Weapon"));
			
			if (reader.HasValueAt("Weapons"))
				Weapons.AddRange(reader.ReadFromPath<ID<PartComponentRules>[]>("Weapons"));

			if (Weapons.Count == 0)
				throw new DeserializeException("UITargeter must specify at least one weapon.");
		}

		public override PartComponent CreateComponent()
			=> new PartUITargeter(this);
	}

	class PartUITargeter : OperationalPartComponent
	{
		public new PartUITargeterRules Rules { get; }

		/// <summary>
		/// A part maps each targeter ID to one component, so a second component with the same ID on
		/// that part makes Dictionary.Add in OnAddedToPart2 throw.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, Dictionary<ID<PartTargeterGuiRules>, PartUITargeter>> s_partUITargeters
			= new ConditionalWeakTable<Part, Dictionary<ID<PartTargeterGuiRules>, PartUITargeter>>();

		/// <summary>
		/// Unlike the part table, this holds a list per ID, because several parts on one ship may
		/// carry the same targeter ID.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, Dictionary<ID<PartTargeterGuiRules>, List<PartUITargeter>>> s_shipUITargeters
			= new ConditionalWeakTable<Ship, Dictionary<ID<PartTargeterGuiRules>, List<PartUITargeter>>>();

		public PartUITargeter(PartUITargeterRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		public static PartUITargeter GetOnPart(Part part, ID<PartTargeterGuiRules> targeterID)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			if (s_partUITargeters.TryGetValue(part, out var targeterDict) && targeterDict.TryGetValue(targeterID, out var targeter))
				return targeter;
			return null;
		}

		public static void GetAllOnShip(Ship ship, ID<PartTargeterGuiRules> targeterID, ICollection<PartUITargeter> targeters)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			if (targeters == null)
				throw new ArgumentNullException(nameof(targeters));

			// Appends to the caller's collection without clearing it, and adds nothing when the
			// ship or ID has no entries.
			if (s_shipUITargeters.TryGetValue(ship, out var shipTargeterDict) && shipTargeterDict.TryGetValue(targeterID, out var shipTargeters))
			{
				for (int i = 0; i < shipTargeters.Count; i++)
					targeters.Add(shipTargeters[i]);
			}
		}

		protected sealed override void OnAddedToPart2(Part part)
		{
			// GetValue creates the part's dictionary on the first registration. Removal leaves
			// that dictionary in the table even when it becomes empty.
			var targeterDict = s_partUITargeters.GetValue(part, _
				=> new Dictionary<ID<PartTargeterGuiRules>, PartUITargeter>());
			targeterDict.Add(Rules.TargeterID, this);
		}

		protected sealed override void OnRemovedFromPart2(Part part)
		{
			if (!s_partUITargeters.TryGetValue(part, out var targeterDict) || !targeterDict.Remove(Rules.TargeterID))
				throw new InvalidOperationException("Wasn't associated with the part.");
		}

		protected sealed override void OnPartAttaching(Ship ship)
		{
			var shipTargeterDict = s_shipUITargeters.GetValue(ship, _
				=> new Dictionary<ID<PartTargeterGuiRules>, List<PartUITargeter>>());
			if (!shipTargeterDict.TryGetValue(Rules.TargeterID, out var shipTargeters))
				shipTargeterDict.Add(Rules.TargeterID, shipTargeters = new List<PartUITargeter>());
			shipTargeters.Add(this);
		}

		protected sealed override void OnPartDetached(Ship ship)
		{
			if (!s_shipUITargeters.TryGetValue(ship, out var shipTargeterDict)
				|| !shipTargeterDict.TryGetValue(Rules.TargeterID, out var shipTargeters)
				|| !shipTargeters.Remove(this))
			{
				throw new InvalidOperationException("Wasn't associated with the ship.");
			}

			// Dropping the empty list removes the ID entry entirely. This does not change what
			// GetAllOnShip returns for that ID.
			if (shipTargeters.Count == 0)
				shipTargeterDict.Remove(Rules.TargeterID);
		}
	}
}
