/*
 * Self-destructs a batch of parts. IsEmpty reports an empty list, and Execute throws on one. Null
 * parts are skipped. Unless forced, a part is also skipped if it has no ship, its ship is not in
 * the sim, or the sender lacks permission. Each remaining part self-destructs with zero delay over
 * Duration, which defaults to one second.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SelfDestructParts")]
	class MPSelfDestructPartsInput : MPInput
	{
		public override bool IsEmpty
		{
			get
			{
				return Parts.Count == 0;
			}
		}

		/// <summary>
		/// Has no setter, so deserialized content is read into this existing list.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public List<Part> Parts { get; } = new List<Part>();
		[Serialize] public Time Duration { get; set; } = (Time)1f;

		public MPSelfDestructPartsInput()
		{
		}
		public MPSelfDestructPartsInput(Part part)
		{
			Parts.Add(part);
		}

		public MPSelfDestructPartsInput(IEnumerable<Part> parts)
		{
			Parts.AddRange(parts);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Throws rather than returning; IsEmpty reports the same empty case.
			if (Parts.Count == 0)
				throw new Exception("Expecte at least one part.");

			for (int i = 0; i < Parts.Count; ++i)
			{
				var p = Parts[i];
				if (p == null)
					continue;

				// With force, parts without a ship are not skipped.
				if (!force)
				{
					if (p?.Ship == null)
						continue;

					// When the mode allows unlimited self-destruct, the looser IsCommandableBy
					// check is used; otherwise CanExecuteCommandsFrom is used.
					if (!(game.Sim.Mode.AllowUnlimitedSelfDestruct() ?
							p.Ship.Commands.IsCommandableBy(playerIndex) :
							p.Ship.Commands.CanExecuteCommandsFrom(playerIndex)) ||
							!p.Ship.ExistsInSim(game.Sim))
						continue;
				}

				p.SelfDestruct((Time)0f, Duration);
			}
		}
	}
}
