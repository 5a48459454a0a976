using Garvetix.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Simulation.MediaEffects;

namespace Garvetix.Ships.Fires
{
	partial class Fire
	{
		/// <summary>
		/// The effects of a crew member putting this fire out for a job: one played on the crew
		/// member and one from the crew member to the fire. Every crew member and job get the same
		/// ones, from the fire rules; false when the rules give neither.
		/// </summary>
		public bool GetMediaEffects(CrewSoul crew, FireExtinguishJob job, out MediaEffectRules? soulEffect, out MediaEffectRules? crewEffect)
		{
			soulEffect = Rules.ExtinguishSoulEffect;
			crewEffect = Rules.ExtinguishCrewEffect;
			return soulEffect != null || crewEffect != null;
		}
	}
}
