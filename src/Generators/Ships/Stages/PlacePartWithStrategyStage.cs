/*
 * Single-part placement with editable preferences. The location comparison comes from
 * PlacementStrategy. When UseWeightedRotationFlips is set, each placement draws a weighted
 * rotation-and-flip sequence from RotationFlipWeights; otherwise no rotation preference is given.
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
    internal class PlacePartWithStrategyStage : PlacePartStage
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

        public PlacePartWithStrategyStage()
        {
        }

        [GenericConstructor]
        protected PlacePartWithStrategyStage(GenericSerialReader reader) : base(reader)
        {
        }

        protected override (int, bool)[]? GetAllowedRotationsFlipsInPreferenceOrder(Ship ship, Rand rand)
        {
            // With the flag off, this returns null and keeps the base behaviour, even if weights
            // are configured.
            if (!this.UseWeightedRotationFlips)
            {
                return null;
            }
            return this.RotationFlipWeights.PickRotationFlipSequence(rand);
        }

        protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
        {
            // Ship and rand are ignored; the comparison depends only on the chosen strategy.
            return GetComparisonForStrategy(this.PlacementStrategy);
        }
    }
}
