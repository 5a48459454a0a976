/*
 * Handles a collecting beam's hits on a nugget: far away it adds a damped pull toward the target
 * sink, and within delivery range it gives the nugget's resources to that sink according to the
 * confirmed transfer jobs for it. Delivery first splits off any part of the nugget the sink's jobs
 * did not request and moves other sinks' jobs onto the split-off nugget. It then lets the sink
 * receive what it asked for, trims the jobs' requests and re-queues anything the sink refused to
 * the next best sink. The helpers share state only through the nugget and its transfer jobs.
 */
using Halfling;
using Halfling.Geometry;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Resources;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using System.Linq;
using Garvetix.Ships.Commands;

namespace Garvetix.Simulation.HitEffects
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "CollectNugget")]
    internal class CollectNuggetEffectRules : HitEffectRules
    {
        [Serialize, PortableHash]
        public Range<float> AccelerationOverDistance;

        [Serialize, PortableHash]
        public Range<float> DampingOverDistance;

        [Serialize, PortableHash]
        public Range<float> OverDistance;

        /// <summary>
        /// Distance from the sink within which a hit delivers instead of pulling.
        /// </summary>
        [Serialize, PortableHash]
        public float DeliveryDistance;

        [Serialize(Optional = true), PortableHash]
        public float DoorOpenDistance;

        /// <summary>
        /// A collecting beam's hit on the nugget it targets pulls the nugget toward the target's
        /// sink: the acceleration and the damping run across AccelerationOverDistance and
        /// DampingOverDistance as the distance runs across OverDistance. Within DeliveryDistance the
        /// sink takes what its jobs asked for, and the rest of the nugget splits off and stays.
        /// </summary>
        public override void DoEffect(HitEffectParams effectParams)
        {
            if (effectParams == null)
                throw new System.ArgumentNullException(nameof(effectParams));
            // Hits on any other target, or on one no longer in the simulation, do nothing.
            if (effectParams.Target is not CollectNuggetTarget target || !target.ExistsInSim(effectParams.Sim))
                return;

            Nugget n = target.Nugget;
            IResourceSink sink = target.Sink;
            // A sink on a ship has its centre transformed to world space; otherwise WorldCenter is
            // used.
            Vector2 sinkLoc = sink.Ship?.DetTransformPointToWorld(sink.Center) ?? sink.WorldCenter;
            Vector2 toSink = sinkLoc - n.DetWorldLocation;
            float distance = toSink.Length;
            if (distance <= DeliveryDistance)
            {
                int requested = GetRequestedTransfer(n, sink, out _, out _);
                // Splits only when the sink's jobs want some but not all of the nugget.
                if (requested > 0 && requested < n.Quantity)
                    SplitUnrequestedResources(n, sink, requested);
                TransferToSink(n, sink);
                return;
            }

            float t = Mathx.InverseLerp(OverDistance, distance);
            float acceleration = Mathx.Lerp(AccelerationOverDistance, t) * effectParams.EffectScale;
            float damping = Mathx.Lerp(DampingOverDistance, t);
            float dt = (float)effectParams.Sim.FixedUpdater.Interval;
            // Example: damping 2 and dt 0.1 keep 80% of the old velocity, then acceleration·dt is
            // added along the unit vector to the sink; the clamp at 0 stops large damping from
            // reversing the velocity.
            Vector2 velocity = n.LinearVelocity * Mathx.Max(1f - damping * dt, 0f) + toSink / distance * (acceleration * dt);
            // The nugget's location is passed back unchanged; only the velocity is new.
            n.FixedDet(n.DetWorldLocation, velocity);
        }

        /// <summary>
        /// Reads the requests again, so the amounts reflect any split done just before.
        /// </summary>
        static void TransferToSink(Nugget n, IResourceSink sink)
        {
            int requestedTransfer = GetRequestedTransfer(n, sink, out bool sticky, out bool autoCancel);
            if (requestedTransfer <= 0)
                return;

            int numAvailable = n.Quantity;
            
            int amount = Mathx.Min(requestedTransfer, numAvailable);
            if (amount <= 0)
                return;

            int numReceived = sink.ReceiveResources(n.ResourceType, amount, sticky, playSound: true);
            int numRemaining = n.SubtractResources(numReceived);
            // Takes off the full requested amount, not just what was received; what the nugget
            // held but the sink refused is queued again below.
            SubtractRequestedResources(n, sink, requestedTransfer);

            // Only a sink on a ship can re-queue, since the next sink is looked up through that
            // ship's resources.
            if (numReceived < amount && sink.Ship != null)
            {
                RequeueRemainingResources(n, sink.Ship, amount - numReceived, sticky, autoCancel);
            }
        }

        /// <summary>
        /// Sums confirmed requests of jobs for this sink; sticky and autoCancel come out true if
        /// any one of those jobs has them.
        /// </summary>
        static int GetRequestedTransfer(Nugget n, IResourceSink sink, out bool sticky, out bool autoCancel)
        {
            int totalRequested = 0;
            sticky = false;
            autoCancel = false;

            foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Confirmed))
            {
                if (job.Sink == sink)
                {
                    totalRequested += job.ResourcesRequested.Confirmed;

                    if (job.IsSticky)
                        sticky = true;
                    if (job.AutoCancel.Confirmed)
                        autoCancel = true;
                }
            }

            return totalRequested;
        }

        static void SubtractRequestedResources(Nugget n, IResourceSink sink, int amount)
        {
            if (amount <= 0)
                return;

            // Lower ManualID jobs are reduced first: jobs asking 3 and 5 with amount 4 end at 0
            // and 4.
            foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Confirmed).OrderBy(j => j.ManualID))
            {
                if (job.Sink == sink)
                {
                    int thisAmount = Mathx.Min(job.ResourcesRequested.Confirmed, amount);
                    job.ResourcesRequested = new(job.ResourcesRequested.Confirmed - thisAmount);
                    amount -= thisAmount;
                    if (amount <= 0)
                        break;
                }
            }
        }

        static void RequeueRemainingResources(
            Nugget n, Ship sinkShip, int amount, bool sticky, bool autoCancel)
        {
            // Repeats until the amount is placed or no sink is found; each step creates a
            // confirmed manual transfer with a fresh global job ID.
            while (amount > 0)
            {
                IResourceSink nextBestSink = sinkShip.Resources.GetBestReceivingSink(
                    n, amount, MPValueType.Confirmed, out int nextAmount,
                    allowDifferentShips: true, allowAirlockTraversal: true,
                    excludeDeconstructionQueued: false);
                if (nextBestSink == null)
                    break;

                int xfer = Mathx.Min(amount, nextAmount);
                sinkShip.Resources.ManualResourceTransfer(
                    n, nextBestSink, xfer,
                    sticky,
                    TradeType.None, 0, autoCancel,
                    confirmed: true, sinkShip.Jobs.AllocGlobalJobID());

                amount -= xfer;
            }
        }

        /// <summary>
        /// Called when the sink's jobs requested fewer than the nugget holds; the new nugget copies
        /// the original's position, rotation, flags and velocities.
        /// </summary>
        static void SplitUnrequestedResources(Nugget n, IResourceSink sink, int requested)
        {
            int numRemaining = n.SubtractResources(n.Quantity - requested);

            var toSink = new Nugget(
                n.ResourceType, numRemaining,
                n.DetWorldLocation, n.WorldRotation, n.Flags,
                n.LinearVelocity, n.AngularVelocity);
            n.Sim.Nuggets.AddNugget(toSink);

            var deconShip = sink.Ship;
            var construction = deconShip?.OptionalConstructionManager;
            // Keeps deconstruction tracking on the split-off nugget when the original was a
            // deconstruction nugget of the sink's ship.
            if (construction != null && construction.IsDeconstructionNugget(n))
                construction.RegisterDeconstructionNugget(toSink);

            foreach (var job in ResourceTransferJob.GetTransferJobsFor(n, MPValueType.Confirmed).OrderBy(j => j.ManualID))
            {
                // Jobs for other sinks are cancelled by their outstanding count (requested minus
                // in hand) and reissued against the new nugget with the same stickiness, trade
                // terms and auto-cancel.
                if (job.Sink != sink)
                {
                    int amount = job.ResourcesRequested.Confirmed - job.ResourcesInHand;
                    job.Cancel(amount);

                    if (amount > 0)
                    {
                        Ship jobShip = job.Ship;
                        jobShip.Resources.ManualResourceTransfer(
                            toSink, job.Sink, amount,
                            job.IsSticky,
                            job.TradeType, job.PricePerResource, job.AutoCancel.Confirmed,
                            confirmed: true, jobShip.Jobs.AllocGlobalJobID());
                    }
                }
            }
        }
    }
}
