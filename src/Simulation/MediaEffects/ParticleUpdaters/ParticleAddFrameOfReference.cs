using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using SceneNode = Halfling.Scene2D.SceneNode;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	/// <summary>
	/// Calculates the frame-of-reference delta for a scene node and stores it in a velocity particle data item,
	/// such as to compensate for frame-of-reference accelerations.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true), SerialDerivedType(TypeName = "AddFrameOfReference")]
	internal class ParticleAddFrameOfReference : BaseParticleDataUpdater
	{
		[Serialize(Optional = true), Editable(Name = "Velocity (In/Out, Vector2)")]
		public ParticleDataID VelocityInOut { get; set; } = ParticleDataID.Allocate("velocity");

		/// <summary>
		/// Runs on a single thread only.
		/// </summary>
		protected override bool AllowMultithreading() => false;
	}
}
