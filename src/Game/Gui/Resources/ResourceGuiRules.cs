using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Game.Gui.Resources
{
	/// <summary>
	/// Rules of the resources GUI: the resources toolbox, its button, and the resource transfer
	/// window.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class ResourceGuiRules
	{
		[Serialize]
		public ISprite ToolIcon;

		[Serialize]
		public ISprite TransferResourcesIcon;

		[Serialize]
		public ISprite ResourceLimitsIcon;

		/// <summary>
		/// Played when a resource type is switched on or off for a ship or set for cargo tiles, or
		/// stock is restocked.
		/// </summary>
		[Serialize]
		public ISoundEffect SetResourceTypeSound;

		/// <summary>
		/// Played when a transfer of resources between ships is started.
		/// </summary>
		[Serialize]
		public ISoundEffect PutDownResourcesSound;
	}
}
