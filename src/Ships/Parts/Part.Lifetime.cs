using Garvetix.Data;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation.MediaEffects;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// How a part comes to be (new, or read from a save), how it is written, and how it ends by its
/// ship's own hand.
/// </summary>
partial class Part
{
    SparseEventStore _events;

    /// <summary>
    /// A new part at full health (defaultToMinHealth: at one point of health, as a part that crew
    /// are still to build), with the components of its rules that fit its placement and whether it
    /// is under construction.
    /// </summary>
    public Part(PartRules rules, IntVector2 loc, int rot, bool flipX, PartFlags flags, bool defaultToMinHealth)
        : this(rules, loc, rot, flipX, flags, defaultToMinHealth ? 1 : rules.MaxHealth, null) { }

    [GenericConstructor]
    Part(GenericSerialReader reader)
        : this(reader, LoadRules(reader, out bool loadFlipped), loadFlipped) { }

    Part(GenericSerialReader reader, PartRules rules, bool loadFlipped)
        : this(rules,
            reader.ReadFromPath<IntVector2>("Location"),
            reader.ReadOptionalFromPath("Rotation", 0),
            // A part saved under one of its rules' mirrored IDs comes back mirrored.
            reader.ReadOptionalFromPath("FlipX", false) != loadFlipped,
            reader.ReadOptionalFromPath("Flags", PartFlags.None),
            reader.ReadOptionalFromPath("Health", rules.MaxHealth),
            reader) {
        p_salvageDamage = reader.ReadOptionalFromPath("SalvageDamage", 0);
        if (IsUnderConstruction && reader.HasValueAt("ConstructionTracker"))
            reader.ReadContentFromPath("ConstructionTracker", PartConstructionTracker.GetConstructionTracker(this));
    }

    Part(PartRules rules, IntVector2 loc, int rot, bool flipX, PartFlags flags, int health, GenericSerialReader? reader)
        : base(rules, loc, rot, flipX) {
        Flags = flags;
        p_health = Math.Min(health, rules.MaxHealth);

        // Only the components whose filters fit this placement are made: the flip filter counts
        // only with a rotation filter, as for blueprint and destroyed parts. A part under
        // construction has the components meant for one, a finished part the others.
        bool underConstruction = (flags & PartFlags.UnderConstruction) != 0;
        using var components = TempList<PartComponent>.Alloc();
        foreach (var componentRules in rules.PhysicalComponents) {
            if (underConstruction ? !componentRules.IncludeWhenUnderConstruction : !componentRules.IncludeWhenNotUnderConstruction)
                continue;
            if (componentRules.OnlyWithRotation is int ownRot) {
                if (ownRot != rot)
                    continue;
                if (componentRules.OnlyWithFlip is bool ownFlip && ownFlip != flipX)
                    continue;
            }
            components.Add(componentRules.CreateComponent());
        }

        // Through the queue, so that a part read from a save has its components' saved state read
        // once they are all on it.
        using (SetupComponentModificationQueue(reader))
            AddComponents(components);
    }

    public DestroyedPart? MatchingDestroyedPart => Ship?.DestroyedParts.GetMatchingPart(this);

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member) {
        // These keys must match the ones LoadRules and the reading constructor read.
        writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
        writer.WriteToPath("RulesID", Rules.ID);
        writer.WriteToPath("Location", Location);
        writer.WriteToPath("Rotation", Rotation);
        writer.WriteToPath("FlipX", FlipX);
        writer.WriteToPath("Flags", Flags);
        writer.WriteToPath("Health", Health);
        if (SalvageDamage != 0)
            writer.WriteToPath("SalvageDamage", SalvageDamage);
        if (IsUnderConstruction)
            writer.WriteToPath("ConstructionTracker", PartConstructionTracker.GetConstructionTracker(this));

        foreach (var com in _components) {
            if (com.HasSaveState)
                com.WriteTo(writer.GetWriterAtPath("Components/" + com.Rules.SerialID));
        }
    }

    /// <summary>
    /// Destroys the part by its own ship's hand, at a time picked between minDelay and maxDelay
    /// from now, so that a ship's parts go one after another. A self-destructed part leaves no
    /// underlying part. Does nothing off a simulation, or if the part is already going.
    /// </summary>
    public async void SelfDestruct(Time minDelay, Time maxDelay) {
        var sim = Sim;
        if (sim is null || (Flags & PartFlags.SelfDestructing) != 0)
            return;
        Flags |= PartFlags.SelfDestructing;

        var delay = Ship!.Rand.Time(minDelay, maxDelay);
        if (delay > Time.Zero)
            await sim.UntilLogicalTimeElapsed(delay);

        // The part may have been destroyed or removed while waiting.
        if (ExistsInSim(sim))
            Health = 0;
    }

    /// <summary>
    /// Plays the effects once over the part (or at worldLocation), moving with the ship. Nothing
    /// plays without effects or off a simulation.
    /// </summary>
    public void PlayOneShotMediaEffects(MultiMediaEffectRules? rules, Vector2? worldLocation = null) {
        if (rules is null || Sim is not { } sim)
            return;

        var loc = worldLocation ?? WorldPhysicalCenter;
        var effects = MultiMediaEffectNode.Alloc(rules, sim, loc, WorldDirection, Ship!.WorldUniformScale);
        effects.Parameters.FrameOfReference = Ship.Physics.Body.GetLinearVelocityFromWorldPoint(loc);
        effects.Parameters.WorldVelocity = effects.Parameters.FrameOfReference;
        effects.Parameters.HitPart = this;
        effects.Parameters.HitShip = Ship;
        effects.PlayOneShot();
    }
}
