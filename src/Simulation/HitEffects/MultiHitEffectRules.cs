/*
 * Bundles several hit effects so they run as one. Each effect is applied in array order to the
 * same parameters.
 */
using Garvetix.Simulation.Doodads;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects {
    [ReflectiveSerialization (Explicit = true)]
    [TrackMultipleReferences]
    [ReflectivePortableHashing (Explicit = true)]
    class MultiHitEffectRules
    {
        [Serialize (Alias = "")]
        [PortableHash]
        public HitEffectRules[] Effects;

        /// <summary>
        /// Earlier effects may change state that later ones read, since all receive the same
        /// parameters object.
        /// </summary>
        public void DoEffect (HitEffectParams effectParams)
        {
            foreach (var effect in Effects)
            {
                effect.DoEffect (effectParams);
            }
        }
    }
}
