using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Moves, turns and scales objects. Each entry holds the object's new transform in its local
/// space (ITransformableSimObject.GetLocalTransform, worked out by the sender: for a planet it
/// depends on the sender's camera, so every peer must apply the same values). For ships local and
/// world space are the same. Objects that left the simulation are skipped.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TransformObjects")]
class MPTransformObjectsInput : MPInput
{
	public override bool IsEmpty => Objects.Count == 0;

	[Serialize(ReadContentOnly = true)]
	public List<(SimObject Object, Vector2 Location, Direction Rotation, float Scale)> Objects { get; } =
		new List<(SimObject Object, Vector2 Location, Direction Rotation, float Scale)>();

	public MPTransformObjectsInput()
	{
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		foreach (var (obj, loc, rot, scale) in Objects)
		{
			if (obj is ITransformableSimObject transformable && obj.Root == game.Sim)
				transformable.SetLocalTransform(loc, rot, scale);
		}
	}
}
