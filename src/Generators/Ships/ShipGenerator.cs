/*
 * A serializable ship generator: an ordered list of stages tied to one ShipRules. The reader
 * constructor opens a serialization operation and registers itself as its custom object before the
 * reflective read, so each stage built during that read can pick up this generator. The ship rules
 * ID is read and written under its own path, next to the reflective members. Generating requires
 * at least one stage and returns a GeneratorProgress that can be stepped or run to the end.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Reflection;

namespace Garvetix.Generators.Ships;

[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
[ReflectivePortableHashing]
class ShipGenerator : IGenericSerializable
{
    [Serialize(Optional = true), PortableHash]
    public List<GeneratorStage> Stages { get; private set; } = [];
    [ObjectSaver]
    private IObjectSaver _saver;

    public ShipRules ShipRules { get; }

    public bool IsValid => Stages.Count > 0;

    [GenericConstructor]
    protected ShipGenerator(GenericSerialReader reader)
    {
        // The operation is held open only for the constructor body, which covers the reflective
        // read of Stages.
        using var serialState = SerialState.BeginOperation();

        serialState.SetCustomObject(this);

        // ShipRules carries no Serialize attribute, so it is resolved from its ID here rather than
        // by ReflectiveRead.
        ShipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID"));
        reader.ReflectiveRead(this);
    }

    public void Save()
    {
        _saver.Write(this, GetType(), OTFormatters.HumanReadable);
        _saver.SaveFiles();
    }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
    {
        writer.WriteToPath("ShipRulesID", ShipRules.ID);
        writer.ReflectiveWrite(this);
    }

    public GeneratorProgress GenerateShipInSteps(Garvetix.Ships.Ship ship, Rand rand, bool createPhysical = true, bool initializeToMax = false, bool builtByPlayer = false)
    {
        if (!IsValid)
        {
            throw new InvalidOperationException($"{nameof(ShipGenerator)} is not valid.");
        }
        return new(this, ship, rand, createPhysical, initializeToMax, builtByPlayer);
    }

    public void GenerateShipInstantly(Garvetix.Ships.Ship ship, Rand rand, bool createPhysical = true, bool initializeToMax = false, bool builtByPlayer = false)
    {
        GenerateShipInSteps(ship, rand, createPhysical, initializeToMax, builtByPlayer).GenerateToFinish();
    }
}
