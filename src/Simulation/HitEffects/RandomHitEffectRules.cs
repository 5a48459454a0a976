/*
 * Picks one of several weighted effect groups each time a hit occurs and applies only that group.
 * Weights go into a roulette wheel once, at construction. The pick draws from the simulation's
 * Rand, so it advances that random stream.
 */
using System;
using Garvetix.Data;
using Garvetix.Simulation.Doodads;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.HitEffects {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("Random")]
    [ReflectivePortableHashing (Explicit = true)]
    class RandomHitEffectRules : HitEffectRules
    {
        [Serialize]
        [PortableHash]
        public RandomEffect[] RandomOptions;

        [ReflectiveSerialization (Explicit = true)]
        [ReflectivePortableHashing (Explicit = true)]
        public class RandomEffect
        {
            [Serialize]
            [PortableHash]
            public MultiHitEffectRules HitEffects;

            /// <summary>
            /// Weight relative to the other options, defaulting to 1. With weights 1 and 3, the
            /// second option is picked three times as often as the first.
            /// </summary>
            [Serialize (Optional = true)]
            [PortableHash]
            public float RandomWeight = 1;

            public void DoEffect (HitEffectParams effectParams)
            {
                if (effectParams == null) throw new ArgumentNullException ("effectParams");
                HitEffects.DoEffect (effectParams);
            }
        }

        private readonly FloatRouletteWheel<RandomEffect> _randomOptions;

        [GenericConstructor]
        private RandomHitEffectRules (GenericSerialReader reader)
        {
            reader.ReflectiveRead (this);

            // Built after ReflectiveRead so that RandomOptions is populated. Weights are copied in
            // here, so changing RandomWeight later has no effect on picks.
            _randomOptions = new FloatRouletteWheel<RandomEffect>();
            foreach (var effect in RandomOptions)
            {
                _randomOptions.Add (effect, effect.RandomWeight);
            }
        }

        public override void DoEffect (HitEffectParams effectParams)
        {
            var option = _randomOptions.PickRandom (effectParams.Sim.Rand);
            option.Object.DoEffect (effectParams);
        }
    }
}
