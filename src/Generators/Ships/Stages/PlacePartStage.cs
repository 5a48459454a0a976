/*
 * Places one configured part type a random number of times, each at the best location found by the
 * base stage's search. Generate draws the count once, then for each placement asks the virtual
 * hooks for a rotation order and a location comparison, yields an add-part command and passes the
 * placed part to a second hook. Subclasses change behaviour only through the four protected
 * virtual methods.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
    internal class PlacePartStage : BasePlacePartsStage
    {
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public ID<PartRules> Part;

        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        [Ranged(0, 100, HasSlider = true, SliderInterval = 1)]
        public int MinParts = 1;
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        [Ranged(1, 100, HasSlider = true, SliderInterval = 1)]
        public int MaxParts = 1;

        public PlacePartStage()
        {
            // Defaults to the first part in the generator's rules; that list must be non-empty or
            // the indexing throws.
            this.Part = Generator.ShipRules.Parts[0].ID;
        }
        [GenericConstructor]
        protected PlacePartStage(GenericSerialReader reader) : base(reader)
        {
            // Part is optional in serialized data, so a missing value reads as default and gets
            // the same first-part fallback.
            if (this.Part == default)
            {
                this.Part = Generator.ShipRules.Parts[0].ID;
            }
        }
        public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
        {
            // The count is drawn once, before the loop; the loop may still place fewer parts.
            int numParts = rand.SafeRange(this.MinParts, this.MaxParts);
            for (var i = 0; i < numParts; i++)
            {
                (int, bool)[]? a = this.GetAllowedRotationsFlipsInPreferenceOrder(currentShip, rand);
                LocationComparison? comp = this.GetLocationComparison(currentShip, rand);
                PartRules? part = currentShip.Rules.PartsByID[this.Part];
                if (this.TryFindBestPartLocation(currentShip, part, a, comp, rand,
                        out IntRect loc, out int rot, out bool flipX))
                {
                    this.OnPlacingPart(currentShip, part, loc, rot, flipX);

                    yield return this.AddPart(this.Part, loc.Location, rot, flipX, false, true, true);
                    // This lookup finds the new part only if the caller applied the yielded
                    // command before resuming the enumeration.
                    this.OnPartPlaced(currentShip.BlueprintParts[loc.Location, PartRectType.Normal]);
                }
                else
                {
                    // The first placement with no valid location ends the stage, and the rest of
                    // the count is dropped.
                    yield break;
                }
            }
        }

        protected virtual void OnPlacingPart(Ship ship, PartRules part, IntRect loc, int rot, bool flipX)
        {
        }
        protected virtual void OnPartPlaced(BlueprintPart part)
        {
        }

        /// <summary>
        /// Null passes no rotation preference on to TryFindBestPartLocation.
        /// </summary>
        protected virtual (int, bool)[]? GetAllowedRotationsFlipsInPreferenceOrder(Ship ship, Rand rand)
        {
            return null;
        }

        protected virtual LocationComparison GetLocationComparison(Ship ship, Rand rand)
        {
            return DefaultComparison;
        }
    }
}
