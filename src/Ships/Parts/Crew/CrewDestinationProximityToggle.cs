/*
 * Provides a reference-counted toggle on a part that reads as on while at least one Open is still
 * unmatched by a Close. ToggleChanged fires only when the count moves from 0 to 1 or from 1 to 0,
 * so nested opens raise no extra events. OpenForDuration pairs an Open with a Close after
 * simulated logical time passes. A static weak table maps each part to its toggle while the toggle
 * is attached, and GetOnPart reads that table.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Timing;
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;


namespace Garvetix.Ships.Parts.Crew {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CrewDestinationProximityToggle")]
	[ReflectivePortableHashing(Explicit = true)]
	class CrewDestinationProximityToggleRules : PartComponentRules {		
		[Serialize]
		[PortableHash]
		public float Distance;
		
		public override PartComponent CreateComponent() {
			return new CrewDestinationProximityToggle(this);
		}
	}
	
	class CrewDestinationProximityToggle : PartComponent, IPartComponentToggle {
		
		public CrewDestinationProximityToggleRules Rules {
			get;
		}

		public bool IsToggleOn {
			get {
				return this._openCount > 0;
			}
		}
		
		/// <summary>
		/// There is no pending state, so the anticipated value always equals the current one.
		/// </summary>
		bool IPartComponentToggle.IsToggleOnAnticipated => _openCount > 0;

		public event EventHandler<EventArgs> ToggleChanged;

		private int _openCount;

		private static readonly ConditionalWeakTable<Part, CrewDestinationProximityToggle> s_partToggles = new ConditionalWeakTable<Part, CrewDestinationProximityToggle>();

		public CrewDestinationProximityToggle(CrewDestinationProximityToggleRules rules) : base(rules) {
			Rules = rules;
		}

		/// <summary>
		/// For example, two Opens raise one event, on the first; the second only raises the count
		/// to 2.
		/// </summary>
		public void Open() {
			_openCount++;
			if (_openCount == 1) {
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The decrement happens before the check, so after the exception the counter stays at -1.
		/// </summary>
		public void Close() {
			_openCount--;
			if (_openCount < 0) {
				throw new InvalidOperationException("Close() called too many times.");
			}
			if (_openCount == 0) {
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			} 
		}
		
		/// <summary>
		/// async void: the caller gets control back right after Open and cannot await or cancel the
		/// Close. Overlapping calls each hold one count until their own time runs out.
		/// </summary>
		public async void OpenForDuration(Time duration) {
			Open();
			await Sim.UntilLogicalTimeElapsed(duration);
			Close();
		}

		/// <summary>
		/// Returns null when the part has no toggle attached.
		/// </summary>
		public static CrewDestinationProximityToggle GetOnPart(Part part) {
			if (part == null) {
				throw new ArgumentNullException("part");
			}
			s_partToggles.TryGetValue(part, out CrewDestinationProximityToggle airlock);
			return airlock;
		}
		
		/// <summary>
		/// ConditionalWeakTable.Add throws if this part already has a toggle registered.
		/// </summary>
		protected sealed override void OnAddedToPart(Part part) {
			s_partToggles.Add(part, this);
		}
		
		protected override void OnRemovedFromPart(Part part) {
			if (!s_partToggles.Remove(part)) {
				throw new InvalidOperationException("Was not associated with a part.");
			}
		}
	}
}
