/*
 * Score-budget placement with editable preferences. The location comparison follows
 * PlacementStrategy. When UseWeightedRotationFlips is set, each placement draws a fresh weighted
 * rotation-and-flip sequence from RotationFlipWeights; when it is unset, no rotation preference is
 * given.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
    internal class PlacePartsByScoreWithStrategyStage : PlacePartsByScoreStage
    {
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public PartPlacementStrategy PlacementStrategy;
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public bool UseWeightedRotationFlips;
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public RotationFlipWeightValues RotationFlipWeights = new RotationFlipWeightValues();

        public PlacePartsByScoreWithStrategyStage()
        {
        }

        [GenericConstructor]
        protected PlacePartsByScoreWithStrategyStage(GenericSerialReader reader) : base(reader)
        {
        }

        protected override (int, bool)[]? GetAllowedRotationFlipsInPreferenceOrder(Ship ship, Rand rand)
        {
            // With the flag off, this returns null regardless of the configured weights.
            if (!this.UseWeightedRotationFlips)
            {
                return null;
            }
            return this.RotationFlipWeights.PickRotationFlipSequence(rand);
        }

        protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
        {
            // Ship and rand are unused; the comparison depends only on the strategy.
            return GetComparisonForStrategy(this.PlacementStrategy);
        }
    }
}
