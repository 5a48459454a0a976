/*
 * Carries a point of interest and a flag; Execute sets IsUndiscovered on it only while it is still
 * a POIDoodad in the running peer's simulation.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.Doodads;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Marks a point of interest undiscovered again, or discovered (creative POI settings window).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetPOIUndiscovered")]
class MPSetPOIUndiscoveredInput : MPInput
{
	[Serialize]
	public Doodad POI { get; private set; }

	[Serialize]
	public bool Undiscovered { get; private set; }

	public MPSetPOIUndiscoveredInput(POIDoodad poi, bool undiscovered)
	{
		// Throws on null, so no input is ever enqueued without a POI.
		POI = poi ?? throw new ArgumentNullException(nameof(poi));
		Undiscovered = undiscovered;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// POI is stored as a Doodad, so the type test and Root check skip any other kind of object
		// or one removed from this simulation.
		if (POI is POIDoodad poi && poi.Root == game.Sim)
			poi.IsUndiscovered = Undiscovered;
	}
}
