/*
 * Spreads a signed amount from an explosion over the objects around a point, closest first, by
 * dividing the amount into angular slices; each object draws only on the slices covering the
 * directions it occupies. DoEffect scales the amount and radius, fills the slices with InitSlices
 * and awaits DoDelay with the Delay value. It then calls DoEffectSlice once, or once per step
 * while the blast grows from a start radius to the full one. Each pass asks the subclass for
 * proxies within the current radius, and each proxy's slice range, built with the GetSliceRange
 * overloads, decides which slice points it may take. Points taken are drained from the shared
 * slice list and from the running total, and both carry over between passes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Ships.Buffs;
using Garvetix.Ships;

namespace Garvetix.Simulation.HitEffects
{
    /// <summary>
    /// TProxy is a value type wrapping each affected object for the subclass; THitInfo is whatever
    /// GetHitInfo builds, handed back to every proxy's GetResistance and OnHit.
    /// </summary>
    internal abstract class BaseExplosiveEffectRules<TProxy, THitInfo> : HitEffectRules
        where TProxy : struct, BaseExplosiveEffectRules<TProxy, THitInfo>.IProxy
    {
        /// <summary>
        /// Full blast radius before scaling by EffectScale raised to RadiusEffectScaleExponent;
        /// zero or below makes DoEffect return without doing anything.
        /// </summary>
        [Serialize, PortableHash]
        public BuffableFloat Radius;

        /// <summary>
        /// When set, fixes the slice count; when null, InitSlices uses ceil(4π·radius), so radius 2
        /// gives 26 slices.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableInt? Slices;

        [Serialize(Optional = true), PortableHash]
        private BuffableTime Delay;

        [Serialize(Optional = true), PortableHash]
        public BuffableTime ExpandDuration;

        [Serialize(Optional = true), PortableHash]
        public BuffableFloat ExpandStartRadius;

        /// <summary>
        /// Radius step between expansion passes; the step count is the start-to-full radius gap
        /// divided by this, rounded up.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat ExpandIncrement = 1f;

        /// <summary>
        /// After each pass, caps every slice at (1 - curRadius/radius·ExpandLoss) of its initial
        /// points; 0 turns the cap off.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat ExpandLoss;

        /// <summary>
        /// With the default 0, EffectScale^0 is 1, so the radius and expansion timings ignore
        /// EffectScale.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float RadiusEffectScaleExponent;

        protected abstract int GetTotalAmount(HitEffectParams effectParams);

        protected abstract THitInfo GetHitInfo(HitEffectParams effectParams);

        protected abstract void FindAffectedObjects(
            List<TProxy> objects, EffectInfo effectInfo, float maxRadius, HitEffectParams effectParams);

        public override async void DoEffect(HitEffectParams effectParams)
        {
            if (effectParams == null)
                throw new ArgumentNullException("effectParams");

            // The amount scales linearly and is truncated toward zero, so a small scale can turn
            // it into 0 and end the effect.
            int totalAmount = (int)(GetTotalAmount(effectParams) * effectParams.EffectScale);
            float larger = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
            float radius = Radius.GetValue(effectParams) * larger;
            float expandLoss = ExpandLoss.GetValue(effectParams);
            if (totalAmount == 0 || radius <= 0f)
                return;

            var hitInfo = GetHitInfo(effectParams);

            SimRoot sim = effectParams.Sim;

            // Holds per slice (points left, initial points); shared by every pass and released in
            // the finally block however the method leaves.
            TempList<(int Start, int Max)> slices = TempList<(int, int)>.Alloc();
            try
            {
                // Slices hold magnitudes only; the sign is reapplied when OnHit is called, and a
                // negative total makes DoEffectSlice use MaxPoints minus RemainingPoints.
                int absAmount = Mathx.Abs(totalAmount);
                int amountSign = Mathx.Sign(totalAmount);
                InitSlices(slices, absAmount, radius, effectParams);
                // effectParams stays retained for the whole block, which spans every await below.
                using (effectParams.Retain())
                {
                    // Passed by ref to each pass, which may replace it with the ship of the
                    // closest hit object; later waits use the replacement.
                    Ship anchorShip = effectParams.HitShip;
                    Vector2 worldPos = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, sim);
                    // The random offset turns the slice grid by an angle in [0, 2π), so slice
                    // borders fall in different directions each blast.
                    var effectInfo = new EffectInfo(worldPos, slices.Count, (float)sim.Rand.Angle((Angle)0f, (Angle)MathF.Tau));

                    Time expandDuration = (Time)((float)ExpandDuration.GetValue(effectParams) * larger);
                    if (expandDuration > 0f)
                    {
                        float startRadius = ExpandStartRadius.GetValue(effectParams) * larger;
                        float radiusRange = radius - startRadius;
                        float expandIncrement = ExpandIncrement.GetValue(effectParams);
                        // Example: radius 10, start 2, increment 1 gives 8 steps, passes at radii
                        // 2, 3 … 10 (nine in all) and a wait of duration/8 between consecutive
                        // passes.
                        int numIter = (int)Mathx.Ceiling(radiusRange / expandIncrement);

                        float addedRadius = radiusRange / numIter;
                        Time waitPerIter = (Time)(expandDuration / (float)numIter);

                        // Stops early once the whole amount is spent.
                        for (int iter = 0; iter <= numIter && absAmount > 0; iter++)
                        {
                            float curRadius = addedRadius * iter + startRadius;
                            DoEffectSlice(sim, amountSign, ref absAmount, slices, curRadius, ref effectInfo, effectParams, 
                                ref hitInfo, ref anchorShip);

                            // reduce the points left in each slice
                            // by how far the effect has expanded
                            if (!expandLoss.Equals(0f))
                            {
                                for (int i = 0; i < slices.Count; i++)
                                {
                                    var (offeredPoints, maxOfferedPoints) = slices[i];
                                    // Example: ExpandLoss 0.5 at curRadius 5 of radius 10 caps a
                                    // slice with 40 initial points at 30; Min means the cap only
                                    // ever lowers what is left.
                                    int lostPoints = (int)((1 - (curRadius / radius) * expandLoss) * maxOfferedPoints);
                                    offeredPoints = Mathx.Min(offeredPoints, lostPoints);
                                    slices[i] = (offeredPoints, maxOfferedPoints);
                                }
                            }

                            // No wait follows the last pass.
                            if (waitPerIter > 0f && iter < numIter)
                            {
                                // Game saving is blocked only for this wait; with no Game the
                                // using holds null and nothing is blocked.
                                using var gameSavingUnblocker = sim.Game?.BlockGameSaving();

                                // The centre for the next pass is the position DoDelay returns for
                                // the current anchor ship.
                                effectInfo.WorldLoc = await DoDelay(waitPerIter, effectInfo.WorldLoc, anchorShip, sim);
                            }
                        }
                    }
                    else
                    {
                        // Without expansion there is one pass at the full radius.
                        DoEffectSlice(sim, amountSign, ref absAmount, slices, radius, ref effectInfo, 
                            effectParams, ref hitInfo, ref anchorShip);
                    }
                }
            }
            finally
            {
                slices.Dispose();
            }
        }

        /// <summary>
        /// Splits the amount so the slices sum to it exactly, later slices taking the remainder: 10
        /// over 3 slices gives 3, 3, 4. Each entry starts with equal current and initial values.
        /// </summary>
        void InitSlices(
            List<(int Start, int Max)> slices, int totalAmount, float radius, HitEffectParams effectParams)
        {
            int numSlices = Slices?.GetValue(effectParams) ?? (int)Mathx.Ceiling(MathF.Tau * radius * 2f);
            int remainder = totalAmount;
            for (int sliceIdx = numSlices; sliceIdx > 0; sliceIdx--)
            {
                int sliceAmount = remainder / sliceIdx;
                slices.Add((sliceAmount, sliceAmount));
                remainder -= sliceAmount;
            }
        }

        /// <summary>
        /// One pass at a given radius: hits objects closest first, each limited by the slice points
        /// in its range, its Absorption and its resistance, and subtracts whatever is drained from
        /// absAmount.
        /// </summary>
        void DoEffectSlice(
            SimRoot sim,
            int amountSign,
            ref int absAmount,
            List<(int, int)> slices,
            float radius,
            ref EffectInfo info,
            HitEffectParams effectParams,
            ref THitInfo hitInfo,
            ref Ship anchorShip
            )
        {
            // Keeps the source player pushed for every OnHit call in this pass.
            using var _ = sim.PushCurrentActionSourcePlayer(effectParams);

            using var tempList = TempList<TProxy>.Alloc();
            FindAffectedObjects(tempList, info, radius, effectParams);

            // Closer objects are served first and so get first claim on shared slice points.
            tempList.Sort((obj1, obj2) => obj1.Distance.CompareTo(obj2.Distance));

            Ship nearestAnchor = null;
            for (int objIdx = 0; objIdx < tempList.Count && absAmount > 0; objIdx++)
            {
                TProxy obj = tempList[objIdx];
                // An object whose AnchorShip is null leaves this unset, so the first object that
                // has a ship wins.
                if (nearestAnchor == null)
                {
                    // the closest object's ship becomes the new anchor
                    nearestAnchor = obj.AnchorShip;
                }
                //split damage up on all affected components.
                // closest components will get hit first
                int resDiff = amountSign > 0 ? obj.RemainingPoints : obj.MaxPoints - obj.RemainingPoints;
                // resDiff is what the object can still take: remaining points for a positive
                // amount, missing points for a negative one; 0 skips it without draining.
                if (resDiff > 0)
                {
                    int totalAvailableSlicePoints =
                        GetAvailableSlicePoints(slices, obj.SliceRange);

                    float effectiveness = obj.GetResistance(in hitInfo);
                    // Resistance of 1 or more: the object takes no hit but soaks up every slice
                    // point in its range.
                    if (effectiveness >= 1f)
                    {
                        absAmount -= DrainSlices(
                            totalAvailableSlicePoints, slices, 
                            obj.SliceRange, totalAvailableSlicePoints);
                    }
                    else
                    {
                        // Example: 100 slice points, Absorption 0.5, resDiff 30, resistance 0.25:
                        // offered 50, needed ceil(30/0.75) = 40, so 40 is applied and drained.
                        int offeredSlicePoints = (int)(totalAvailableSlicePoints * obj.Absorption);
                        int amountToDo = Mathx.Min(
                            (int)Mathx.Ceiling(resDiff / (1 - effectiveness)), offeredSlicePoints);

                        if (amountToDo > 0)
                        {
                            obj.OnHit(sim, amountToDo * amountSign, info, effectParams, hitInfo);

                            absAmount -= DrainSlices(
                                amountToDo, slices, obj.SliceRange, totalAvailableSlicePoints);
                        }
                    }
                }
            }
            // The anchor changes only if some object had a ship; otherwise the previous one stays.
            if (nearestAnchor != null)
                anchorShip = nearestAnchor;
        }

        /// <summary>
        /// Covers the slices between the tangent lines from the centre; when no tangent arc exists,
        /// the circle gets all slices.
        /// </summary>
        protected Range<int> GetSliceRange(Circle worldCircle, EffectInfo effectInfo)
        {
            // With one slice every shape maps to slice 0.
            if (effectInfo.NumSlices == 1)
                return new(0, 0);
            Arc? arc = Arc.FromCircleTangents(ref effectInfo.WorldLoc, ref worldCircle);
            if (arc != null)
            {
                return GetSliceRange(arc.Value, effectInfo);
            }
            return new(0, effectInfo.NumSlices - 1);
        }

        protected Range<int> GetSliceRange(Vector2 worldPoint, EffectInfo effectInfo)
        {
            if (effectInfo.NumSlices == 1)
                return new(0, 0);
            // A point at the centre has no direction and covers every slice.
            if (worldPoint == effectInfo.WorldLoc)
                return new(0, effectInfo.NumSlices - 1);
            // A point covers only the slice its direction falls in.
            return GetSliceRange(new Arc(effectInfo.WorldLoc.DirectionTo(worldPoint), 0), effectInfo);
        }

        protected Range<int> GetSliceRange(RotRect worldRect, EffectInfo effectInfo)
        {
            if (effectInfo.NumSlices == 1)
                return new(0, 0);
            if (worldRect.Contains(ref effectInfo.WorldLoc))
                return new(0, effectInfo.NumSlices - 1);

            // Outside the rectangle, the arc bounding the directions to all four corners gives the
            // range.
            Vector2 corner = worldRect.Corner1;
            Arc arc = new(effectInfo.WorldLoc.DirectionTo(ref corner), 0);
            corner = worldRect.Corner2;
            Arc arc2 = new(effectInfo.WorldLoc.DirectionTo(ref corner), 0);
            arc = Arc.BoundArcs(ref arc, ref arc2);
            corner = worldRect.Corner3;
            Arc arc3 = new(effectInfo.WorldLoc.DirectionTo(ref corner), 0);
            arc = Arc.BoundArcs(ref arc, ref arc3);
            corner = worldRect.Corner4;
            Arc arc4 = new(effectInfo.WorldLoc.DirectionTo(ref corner), 0);
            arc = Arc.BoundArcs(ref arc, ref arc4);
            return GetSliceRange(arc, effectInfo);
        }

        protected Range<int> GetSliceRange(Segment worldSeg, EffectInfo effectInfo)
        {
            if (effectInfo.NumSlices == 1)
                return new(0, 0);

            // A segment through the centre covers all slices; otherwise the arc between its
            // endpoint directions is used.
            if (worldSeg.Contains(ref effectInfo.WorldLoc))
                return new(0, effectInfo.NumSlices - 1);
            Arc arc = new(effectInfo.WorldLoc.DirectionTo(ref worldSeg.Point1), 0);
            Arc arc2 = new(effectInfo.WorldLoc.DirectionTo(ref worldSeg.Point2), 0);
            arc = Arc.BoundArcs(ref arc, ref arc2);
            return GetSliceRange(arc, effectInfo);
        }

        /// <summary>
        /// Maps an arc's angles, shifted by SliceOffset, to slice indices by truncation; indices
        /// may pass NumSlices - 1, and the readers of the list pass them through Mathx.Wrap.
        /// </summary>
        static Range<int> GetSliceRange(Arc arc, EffectInfo effectInfo)
        {
            float startAngle = (float)arc.NearEdge + effectInfo.SliceOffset;
            float endAngle = (float)arc.NearEdge + (float)arc.Width + effectInfo.SliceOffset;
            int startSlice = (int)(startAngle / MathF.Tau * effectInfo.NumSlices);
            int endSlice = (int)(endAngle / MathF.Tau * effectInfo.NumSlices);
            // A full-turn arc would span NumSlices + 1 indices; dropping one counts each slice
            // once. Example: 8 slices, start 0.1, width 2π gives 0 and 8, trimmed to 0..7.
            if (endSlice - startSlice == effectInfo.NumSlices)
                endSlice--;
            return new(startSlice, endSlice);
        }

        /// <summary>
        /// Sums current points, not initial ones, over the range, each index mapped through
        /// Mathx.Wrap.
        /// </summary>
        static int GetAvailableSlicePoints(List<(int PointsMax, int MaxPointsMax)> slices, Range<int> sliceRange)
        {
            int total = 0;
            for (int i = sliceRange.Min; i <= sliceRange.Max; i++)
            {
                total += slices[Mathx.Wrap(i, 0, slices.Count - 1)].PointsMax;
            }
            return total;
        }

        /// <summary>
        /// Takes points in proportion to each slice's share, recomputing shares after each slice so
        /// rounding up cannot overdraw: 5 points from slices holding 4 and 6 take 2 (ceil 5·0.4),
        /// then 3 (ceil 3·6/6). Returns the total taken.
        /// </summary>
        static int DrainSlices(int points, List<(int PointsMax, int MaxPointsMax)> slices, Range<int> sliceRange,
            int totalAvailableSlicePoints)
        {
            int drained = 0;
            for (int i = sliceRange.Min; i <= sliceRange.Max && totalAvailableSlicePoints > 0; i++)
            {
                int index = Mathx.Wrap(i, 0, slices.Count - 1);
                (int offeredPoints, int maxOfferedPoints) = slices[index];
                float fraction = offeredPoints / (float)totalAvailableSlicePoints;
                int amount = Mathx.Min((int)Mathx.Ceiling(points * fraction), offeredPoints);
                slices[index] = (offeredPoints - amount, maxOfferedPoints);
                points -= amount;
                totalAvailableSlicePoints -= offeredPoints;
                drained += amount;
            }
            return drained;
        }

        /// <summary>
        /// What DoEffectSlice reads from and calls on each affected object.
        /// </summary>
        public interface IProxy
        {
            float Distance { get; }
            Range<int> SliceRange { get; } //range over BaseExplosiveEffectRules.EffectInfo.NumSlices

            int RemainingPoints { get; }
            int MaxPoints { get; }

            /// <summary>
            /// Fraction of the slice points in range the object may take in one pass.
            /// </summary>
            float Absorption { get; }

            Ships.Ship AnchorShip { get; }

            /// <summary>
            /// A result of 1 or more makes the object absorb its slices without OnHit; below 1
            /// raises how many points it needs to use up resDiff.
            /// </summary>
            float GetResistance(in THitInfo hitInfo);

            void OnHit(SimRoot sim,
                int amount,
                in EffectInfo effectInfo,
                HitEffectParams effectParams,
                in THitInfo hitInfo);
        }

        /// <summary>
        /// Centre and slice layout shared by GetSliceRange and OnHit; SliceOffset is the random
        /// turn in radians.
        /// </summary>
        public struct EffectInfo
        {
            public Vector2 WorldLoc;
            public int NumSlices;
            public float SliceOffset;
            public EffectInfo(Vector2 worldLoc, int numSlices, float sliceOffset)
            {
                this.WorldLoc = worldLoc;
                this.NumSlices = numSlices;
                this.SliceOffset = sliceOffset;
            }
        }
    }
}
