using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts
{
	internal abstract partial class PartComponent
	{
		/// <summary>
		/// Where the component sits in its part's rules space. A component with no place of its own
		/// sits at the center of the part.
		/// </summary>
		public virtual Vector2 RulesLocation => (Vector2)Part.Rules.GetSize(0) / 2f;

		/// <summary>
		/// Plays the effects once at the component (or at worldLocation), facing its way, scaled to
		/// the ship. With anchor, they follow the component while they last. Nothing plays without
		/// effects or off a simulation.
		/// </summary>
		public void PlayOneShotMediaEffects(MultiMediaEffectRules? rules, float intensity = 1f, bool anchor = false, Vector2? worldLocation = null)
		{
			if (rules == null || Sim is not { } sim)
			{
				return;
			}

			Vector2 loc = worldLocation ?? WorldLocation;
			var node = MultiMediaEffectNode.Alloc(rules, sim, loc, WorldDirection, Ship.WorldUniformScale);
			node.Parameters.AddBuffs(Part.Buffs);
			node.Parameters.Intensity = intensity;
			node.Parameters.FrameOfReference = Ship.Physics.Body.GetLinearVelocityFromWorldPoint(loc);
			node.Parameters.WorldVelocity = node.Parameters.FrameOfReference;
			node.Parameters.SourceShip = Ship;
			node.Parameters.HitShip = Ship;
			node.Parameters.HitPart = Part;
			if (anchor)
			{
				node.SetAnchor(this);
			}
			node.PlayOneShot();
		}

		/// <summary>
		/// Applies the hit effects at the component, as coming from its part and landing on its own
		/// ship, scaled by effectScale. Nothing happens without effects or off a simulation.
		/// </summary>
		protected void DoHitEffects(MultiHitEffectRules? hitEffects, float effectScale = 1f)
		{
			if (hitEffects == null || Sim is not { } sim)
			{
				return;
			}

			// The params are pooled and given back when the effects are done with them.
			using var effectParams = HitEffectParams.Alloc(sim, DetWorldLocation, Part.Buffs);
			effectParams.FrameOfReference = Ship.Physics.Body.LinearVelocity;
			effectParams.WorldDirection = DetWorldDirection;
			effectParams.SourceShip = Ship;
			effectParams.SourcePlayerIndex = Ship.Metadata.PlayerIndex;
			effectParams.SourceShipRelativePoint = ShipLocation;
			effectParams.SourcePart = Part;
			effectParams.HitShip = Ship;
			effectParams.HitPart = Part;
			effectParams.EffectScale = effectScale;
			hitEffects.DoEffect(effectParams);
		}
	}
}
