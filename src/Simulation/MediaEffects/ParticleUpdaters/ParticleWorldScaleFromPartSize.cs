/*
 * Particle updater that writes a single scale into every particle of the given range, taken from
 * the hit part's size in the MediaEffectParams on the DataStack. The size comes from the part's
 * rect of RectType, is multiplied by ScaleFactor, increased by Inflate, and then multiplied by the
 * hit ship's WorldUniformScale.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;
using Direction = Halfling.Geometry.Direction;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "WorldScaleFromPartSize")]
	internal class ParticleWorldScaleFromPartSize : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Scale (Out, Float)")]
		public ParticleDataID ScaleOut { get; set; } = ParticleDataID.Allocate("scale");

		[Serialize(Optional = true)]
		[Editable(Name = "Scale Factor")]
		public float ScaleFactor { get; set; } = 1.0f;

		[Serialize(Optional = true)]
		[Editable]
		public float Inflate { get; set; }

		[Serialize(Optional = true)]
		[Editable(Name = "Rect Type")]
		public PartRectType RectType { get; set; }

		[Serialize(Optional = true)]
		[Editable(Name = "Use Min Size Dimension")]
		public bool UseMinDimension { get; set; }

		protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Halfling.Random.Rand rand)
		{
			// The pointer is offset by startIndex, so index i below addresses particle startIndex
			// + i.
			var scalePtr = (float*)state.GetParticleData(ScaleOut) + startIndex;
			var mEffectParams = DataStack.Get<MediaEffectParams>();
			var part = mEffectParams.HitPart;

			IntVector2? hitPartSize = part?.GetRect(RectType).Size;

			// Without a hit part the size defaults to 2 by 2, so the base scale is 2.
			var partSizeF = hitPartSize ?? new Vector2(2, 2);
			// Example: a 3 by 5 rect gives 5, or 3 with UseMinDimension; ScaleFactor 2 then gives
			// 10, Inflate 0.5 gives 10.5, and a ship scale of 1.5 gives 15.75.
			var scale = !UseMinDimension ? Mathx.Max(partSizeF.X, partSizeF.Y) : Mathx.Min(partSizeF.X, partSizeF.Y);
			scale *= ScaleFactor;
			scale += Inflate;

			// hitShip could have wonky rotation and flippedness
			var hitShip = part?.Ship ?? mEffectParams.HitShip;
			// The part's ship takes precedence over HitShip, and with neither the scale is left
			// unscaled.
			if (hitShip != null)
				scale *= hitShip.WorldUniformScale;

			for (var i = 0; i < count; ++i)
			{
				scalePtr[i] = scale;
			}
		}

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
