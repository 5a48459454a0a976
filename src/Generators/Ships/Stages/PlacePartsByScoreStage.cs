/*
 * Spends a random score budget on a weighted mix of parts. Each loop picks a candidate whose score
 * fits the remaining budget, gets a rotation order and a location comparison from the virtual
 * hooks, and tries to place the part. On success it yields an add-part command and subtracts the
 * part's score; on failure it drops that candidate from the working list. The loop ends when the
 * budget runs out or no candidate both fits and has positive weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    internal class PlacePartsByScoreStage : BasePlacePartsStage
    {
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        public ScoredPart[] Parts = Array.Empty<ScoredPart>();
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        [Ranged(0, 1000, HasSlider = true, SliderInterval = 1)]
        public int MinScore = 1;
        [Editable]
        [PortableHash]
        [Serialize(Optional = true)]
        [Ranged(0, 1000, HasSlider = true, SliderInterval = 1)]
        public int MaxScore = 1;

        public PlacePartsByScoreStage()
        {
        }
        [GenericConstructor]
        protected PlacePartsByScoreStage(GenericSerialReader reader) : base(reader)
        {
        }
        public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
        {
            // This is a working copy, so removing failed candidates leaves the configured Parts
            // array untouched.
            List<ScoredPart>? availableParts = new List<ScoredPart>(this.Parts);
            // Example: with a budget of 5 and one part of score 2 and weight 1 that always fits,
            // placements take the budget to 3, then 1, and then the loop stops because 2 exceeds
            // 1.
            int totalScore = rand.SafeRange(this.MinScore, this.MaxScore);
            // Stops once no remaining candidate with weight fits the budget, e.g. budget 3 with
            // scores 4 and 5 ends the loop.
            while (totalScore > 0 && availableParts.Any(p => p.Score <= totalScore && p.Weight > 0))
            {
                // PickPart draws from availableParts, so a part that already failed to fit is not
                // picked again.
                ScoredPart? sp = this.PickPart(availableParts, totalScore, rand);
                (int, bool)[]? rotations = this.GetAllowedRotationFlipsInPreferenceOrder(currentShip, rand);
                LocationComparison? comp = this.GetLocationComparison(currentShip, rand);
                PartRules? part = currentShip.Rules.PartsByID[sp.Part];
                IntRect loc;
                int rot;
                bool f;
                if (this.TryFindBestPartLocation(currentShip, part, rotations, comp, rand, out loc, out rot, out f))
                {
                    // The rectangle passed to the hook is rebuilt from the location and rotation
                    // through part.GetRect.
                    this.OnPlacingPart(currentShip, part, part.GetRect(loc.Location, rot), rot, f);
                    yield return this.AddPart(sp.Part, loc.Location, rot, f, false, true, true);
                    // This lookup finds the new part only if the caller applied the yielded
                    // command before resuming the enumeration.
                    this.OnPartPlaced(currentShip.BlueprintParts[loc.Location, PartRectType.Normal]);
                    // A placed candidate stays in the list and can be picked again while its score
                    // still fits.
                    totalScore -= sp.Score;
                }
                else
                {
                    // List.Remove drops only the first matching reference, so a ScoredPart listed
                    // twice in Parts can be tried again after one failure.
                    availableParts.Remove(sp);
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
        /// Builds a roulette wheel over the candidates whose score fits remainingScore, each
        /// weighted by Weight, and draws one. The caller's loop condition ensures at least one such
        /// candidate has positive weight.
        /// </summary>
        private ScoredPart PickPart(IEnumerable<ScoredPart> candidates, int remainingScore, Rand rand)
        {
            FloatRouletteWheel<ScoredPart> wheel = new FloatRouletteWheel<ScoredPart>();
            foreach (ScoredPart? p in candidates.Where(p => p.Score <= remainingScore))
            {
                wheel.Add(p, p.Weight);
            }

            return wheel.PickRandom(rand).Object;
        }

        /// <summary>
        /// Null passes no rotation preference; overrides can return an ordered sequence of rotation
        /// and flip pairs.
        /// </summary>
        protected virtual (int, bool)[]? GetAllowedRotationFlipsInPreferenceOrder(Ship ship, Rand rand)
        {
            return null;
        }

        protected virtual LocationComparison GetLocationComparison(Ship ship, Rand rand)
        {
            return DefaultComparison;
        }

        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        [ReflectiveEditing(Explicit = true)]
        public class ScoredPart
        {
            [Editable]
            [PortableHash]
            [Serialize(Optional = true)]
            public ID<PartRules> Part;
            [Editable]
            [PortableHash]
            [Serialize(Optional = true)]
            [Ranged(1, 10, HasSlider = true, SliderInterval = 1)]
            public int Score = 1;
            [Editable]
            [PortableHash]
            [Serialize(Optional = true)]
            [Ranged(0.0f, 100.0f, HasSlider = true, SliderInterval = 1)]
            public float Weight = 1;
            [GenericConstructor]
            protected ScoredPart(GenericSerialReader reader)
            {
                reader.ReflectiveRead(this);
                if (this.Part == default)
                {
                    // ScoredPart holds no generator reference, so its first-part fallback comes
                    // from the ShipGenerator attached to the current serialization operation.
                    this.Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0].ID;
                }
            }
        }
    }
}
