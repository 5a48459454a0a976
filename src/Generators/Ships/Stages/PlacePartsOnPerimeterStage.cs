/*
 * Places one part type, unrotated and unflipped, on each cell of the ship's bounding rectangle
 * that touches the exterior and passes the base location check. The sweep repeats Iterations
 * times.
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships;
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
    internal class PlacePartsOnPerimeterStage : BasePlacePartsStage
    {
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public ID<PartRules> Part;
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        [Ranged(1, 10)]
        public int Iterations = 2;

        public PlacePartsOnPerimeterStage()
        {
            this.Part = Generator.ShipRules.Parts[0].ID;
        }
        [GenericConstructor]
        protected PlacePartsOnPerimeterStage(GenericSerialReader reader) : base(reader)
        {
            if (this.Part == default)
            {
                this.Part = Generator.ShipRules.Parts[0].ID;
            }
        }
        public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
        {
            // Each pass rereads the bounding rectangle, so parts added in one pass change both the
            // cells swept and the exterior tests in the next pass.
            for (var i = 0; i < this.Iterations; i++)
            {
                // This assumes the ship already has parts, so that BoundingRect has a value.
                var blueprintBounds = currentShip.Parts.BoundingRect!.Value;
                foreach (IntVector2 c in blueprintBounds.Where(c
                    => IsCellAdjacentToExterior(currentShip, c, true)))
                {
                    if (!IsCellAdjacentToExterior(currentShip, c, true))
                    {
                        continue;
                    }
                    // The check runs per cell after the earlier yields of the same pass. If the
                    // caller applies each command before resuming, a neighbouring placement can
                    // make a later cell invalid.
                    if (!this.IsNewPartLocationValid(currentShip, this.Part, c, 0, false))
                    {
                        continue;
                    }
                    yield return this.AddPart(this.Part, c, 0, false, true, true, true);
                }
            }
        }
    }
}
