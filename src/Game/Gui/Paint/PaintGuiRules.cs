using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Paint
{
	/// <summary>
	/// Rules of the paint toolbox and its button.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class PaintGuiRules
	{
		[Serialize]
		public ISprite PaintShipToolIcon;

		[Serialize]
		public ISprite SaveSchemeIcon;

		[Serialize]
		public ISprite ClearDecalsIcon;

		/// <summary>
		/// Played when a colour or paint scheme is applied to the ship.
		/// </summary>
		[Serialize]
		public ISoundEffect PaintSound;
	}
}
