using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Crew
{
	/// <summary>
	/// Rules of the crew GUI: the crew toolbox, its button, and the crew transfer window.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class CrewGuiRules
	{
		[Serialize]
		public ISprite ToolIcon;

		[Serialize]
		public ISprite TransferCrewIcon;

		[Serialize]
		public ISprite AddSquadIcon;

		[Serialize]
		public ISprite RemoveSquadIcon;

		/// <summary>
		/// Icon of the button that turns squad assignment on: clicking crew quarters and the parts
		/// their crew man.
		/// </summary>
		[Serialize]
		public ISprite AssignSquadsIcon;

		/// <summary>
		/// Played when crew are assigned to a squad or moved to another ship.
		/// </summary>
		[Serialize]
		public ISoundEffect AssignToSquadSound;
	}
}
