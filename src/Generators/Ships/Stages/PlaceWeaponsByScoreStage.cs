/*
 * Score-budget placement for weapons. Candidate locations are compared by how far they sit toward
 * the side the part faces. A location is valid only if no normal part lies between the part and
 * the ship's edge in that direction. When enabled, rotation order comes from weighted sequences.
 */
using System.Linq;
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
    internal class PlaceWeaponsByScoreStage : PlacePartsByScoreStage
    {
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public bool UseWeightedRotationFlips;
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public RotationFlipWeightValues RotationFlipWeights = new RotationFlipWeightValues();

        public PlaceWeaponsByScoreStage()
        {
        }

        [GenericConstructor]
        protected PlaceWeaponsByScoreStage(GenericSerialReader reader) : base(reader)
        {
        }
        protected override (int, bool)[]? GetAllowedRotationFlipsInPreferenceOrder(Ship ship, Rand rand)
        {
            if (!this.UseWeightedRotationFlips)
            {
                return null;
            }
            return this.RotationFlipWeights.PickRotationFlipSequence(rand);
        }
        protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
        {
            // There is no strategy field here; every placement uses the facing-based comparison.
            return WeaponComparison;
        }
        /// <summary>
        /// Only candidates with equal rotation and flip are compared; any other pair, or a rotation
        /// outside 0 to 3, returns 0. For North, a.Top 2 and b.Top 5 gives 5.CompareTo(2) = 1, so
        /// the result is positive when a's top edge is smaller. The other directions follow the
        /// same pattern for their own edge.
        /// </summary>
        protected static int WeaponComparison(Ship ship,
            IntRect aLoc, int aRot, bool aFlipX,
            IntRect bLoc, int bRot, bool bFlipX)
        {
            if (aRot != bRot || aFlipX != bFlipX)
            {
                return 0;
            }
            switch (aRot)
            {
                case 0: // North
                    return bLoc.Top.CompareTo(aLoc.Top);
                case 1: // East
                    return aLoc.Right.CompareTo(bLoc.Right);
                case 2: // South
                    return aLoc.Bottom.CompareTo(bLoc.Bottom);
                case 3: // West
                    return bLoc.Left.CompareTo(aLoc.Left);
            }
            return 0;
        }

        protected override bool IsNewPartLocationValid(Ship ship, PartRules part, IntVector2 loc, int rot, bool flipX)
        {
            // The base check runs first, so the strip scan only happens for locations that are
            // otherwise valid.
            if (!base.IsNewPartLocationValid(ship, part, loc, rot, flipX))
            {
                return false;
            }
            // Requires the ship to already have parts, so that BoundingRect has a value.
            IntRect shipBounds = ship.Parts.BoundingRect!.Value;
            IntRect partRect = part.GetRect(loc, rot);
            IntRect rectToCheck;
            // Builds the strip, as wide as the part, between the part's facing edge and the ship's
            // edge. For North, it runs from the ship's top edge to the part's top edge across the
            // part's columns.
            switch (rot)
            {
                case 0: // North
                    rectToCheck = IntRect.FromEdges(partRect.Left, shipBounds.Top, partRect.Right, partRect.Top);
                    break;
                case 1: // East
                    rectToCheck = IntRect.FromEdges(partRect.Right, partRect.Top, shipBounds.Right, partRect.Bottom);
                    break;
                case 2: // South
                    rectToCheck = IntRect.FromEdges(partRect.Left, partRect.Bottom, partRect.Right, shipBounds.Bottom);
                    break;
                case 3: // West
                    rectToCheck = IntRect.FromEdges(shipBounds.Left, partRect.Top, partRect.Left, partRect.Bottom);
                    break;
                // Rotations outside 0 to 3 are rejected.
                default:
                    return false;
            }
            // Any cell in the strip that holds a normal part rejects the location.
            return !rectToCheck.Any(cell => ship.Parts.HasPartAt(cell, PartRectType.Normal, null));
        }
    }
}
