using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Build
{
	/// <summary>
	/// Rules of the build GUI: the build toolbox and its button, the palette groups, and how the
	/// build tools draw what they are about to do.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class BuildGuiRules
	{
		[Serialize]
		public ISprite EditShipToolIcon;
		/// <summary>
		/// Shown on the build button instead of its icon while the ship needs repairs.
		/// </summary>
		[Serialize]
		public ISprite RepairToolSprite;
		/// <summary>
		/// Shown over the build button while construction is queued on the ship.
		/// </summary>
		[Serialize]
		public ISprite ConstructionInProgressSprite;

		[Serialize]
		public ISprite EraseToolIcon;
		[Serialize]
		public ISprite GrabToolIcon;
		[Serialize]
		public ISprite SelectToolIcon;
		/// <summary>
		/// Icon of the tool that lays a design loaded from a ship file.
		/// </summary>
		[Serialize]
		public ISprite PasteIcon;
		[Serialize]
		public ISprite BlueprintsToggleIcon;
		[Serialize]
		public ISprite MirrorToggleIcon;
		[Serialize]
		public ISprite ConstructIcon;
		[Serialize]
		public ISprite CancelAllIcon;
		[Serialize]
		public ISprite RotateLeftIcon;
		[Serialize]
		public ISprite RotateRightIcon;
		[Serialize]
		public ISprite FlipIcon;

		/// <summary>
		/// The palette groups, in the order they are shown.
		/// </summary>
		[Serialize]
		public EditorGroupRules[] EditorGroups;

		[Serialize]
		public MirrorLineRules MirrorLine;

		/// <summary>
		/// How often and how fast a part or door that blocks a placement flashes.
		/// </summary>
		[Serialize]
		public int ErrorFlashCount;
		[Serialize]
		public float ErrorFlashInterval;

		[Serialize]
		public Color AutoDoorValidColor;
		[Serialize]
		public Color AutoDoorInvalidColor;
		[Serialize]
		public Color AutoDoorInvalidCursorColor;
		[Serialize]
		public Color ProhibitedZoneBorderColor;
		[Serialize]
		public Color ProhibitedZoneFillColor;
		[Serialize]
		public Color RemovePartBorderColor;
		[Serialize]
		public Color RemovePartFillColor;
		[Serialize]
		public Color CrewPathColor;

		[Serialize]
		public ISoundEffect PlacePartSound;
		[Serialize]
		public ISoundEffect RemovePartSound;
	}
}
