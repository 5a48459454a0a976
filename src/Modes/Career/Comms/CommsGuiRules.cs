/*
 * Serialized art, sounds, cursors and materials for the career comms tool. CommsState and
 * CommsToolbox read them through GameApp.Rules.CareerMode.Gui.Comms.
 */
using Garvetix.Game;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Windows;
using JetBrains.Annotations;

namespace Garvetix.Modes.Career.Comms
{
	[ReflectiveSerialization(Explicit = true)]
	internal class CommsGuiRules
	{
		[Serialize]
		public ISprite ToolIcon;

		[Serialize]
		public ISprite HailIcon;

		[Serialize]
		public ISprite HailingIcon;

		[Serialize]
		public ISprite HailingFailedIcon;

		[Serialize]
		public ISoundEffect HailingSound;

		[Serialize]
		public ISoundEffect HailAnsweredSound;

		[Serialize]
		public ISoundEffect HailFailedSound;

		/// <summary>
		/// CommsState shows CursorValid while it finds a callable target and CursorInvalid
		/// otherwise. It sets neither while a target override holds.
		/// </summary>
		[Serialize]
		public Cursor CursorValid;

		[Serialize]
		public Cursor CursorInvalid;

		[Serialize]
		public IMaterial RadioUnderlayUntargetedMaterial;

		[Serialize]
		public IMaterial RadioUnderlayTargetedMaterial;

		[Serialize]
		public ISprite MissionsTabIcon;

		[Serialize]
		public ISprite HireTabIcon;

		[Serialize]
		public ISprite TradeTabIcon;

		[Serialize]
		public ISprite TechsTabIcon;
	}
}
