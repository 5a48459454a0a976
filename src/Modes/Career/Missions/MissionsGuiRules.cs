using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// Art and limits of the career log and mission GUI, read from the career-mode rules.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class MissionsGuiRules
	{
		[Serialize] public ISprite LogIcon;

		[Serialize] public ISprite ReputationIcon;

		[Serialize] public ISprite CompletedIcon;

		[Serialize] public ISprite FailedIcon;

		/// <summary>
		/// The most missions the HUD tracks near the player.
		/// </summary>
		[Serialize] public int MaxTrackedMissions;

		/// <summary>
		/// The most missions the player can have accepted at once.
		/// </summary>
		[Serialize] public int MaxAcceptedMissions;
	}
}
