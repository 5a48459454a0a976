/*
 * Serialized data for the elimination mode: the lobby icon, the selectable victory conditions (the
 * only field also in the portable hash) and the two end colours of the team health bars.
 */
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class EliminationModeRules : PvpModeRules
	{
		[Serialize] public ISprite Icon;
		[Serialize] [PortableHash] public VictoryCondition[] VictoryConditions;
		[Serialize] public Color FullHealthColor;
		[Serialize] public Color ZeroHealthColor;
	}
}
