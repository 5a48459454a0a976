/*
 * Base class for a serializable, editor-exposed step of a ship generator. Subclasses implement
 * Generate to yield commands for the current ship, building them with the protected helpers here
 * instead of editing the ship directly. GeneratorProgress executes those commands later, one at a
 * time. Each stage takes its owning ShipGenerator from the custom object of the current
 * serialization operation, which ShipGenerator's reader constructor sets before it reads its
 * stages.
 */
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;

namespace Garvetix.Generators.Ships;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[EditorInstantiateSubclasses]
abstract class GeneratorStage
{
    private string p_name;

    [Serialize(Optional = true), Editable(MultiLine = false)]
    public string Name
    {
        get => p_name;
        [MemberNotNull(nameof(p_name))]
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Null is rejected and NameChanged fires only on an actual change, so assigning the
            // same name raises no event.
            if (p_name != value)
            {
                p_name = value;
                NameChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public event EventHandler<EventArgs>? NameChanged;

    /// <summary>
    /// GeneratorProgress skips disabled stages when it collects commands.
    /// </summary>
    [Serialize(Optional = true, DefaultValue = true), PortableHash]
    public bool IsEnabled { get; set; } = true;

    public ShipGenerator Generator { get; }

    /// <summary>
    /// Name defaults to the concrete type name; the reader constructor can overwrite it with
    /// serialized data.
    /// </summary>
    protected GeneratorStage()
    {
        Name = GetType().Name;
        Generator = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the defaults and Generator are set before
    /// ReflectiveRead fills in the serialized members.
    /// </summary>
    protected GeneratorStage(GenericSerialReader reader)
        : this()
    {
        reader.ReflectiveRead(this);
    }

    /// <summary>
    /// GeneratorProgress executes each yielded command before it asks for the next, so an
    /// implementation that yields lazily sees the effect of its earlier commands on currentShip.
    /// </summary>
    public abstract IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand);

    protected GeneratorCommand.AddPart AddPart(PartRules part, IntVector2 loc, int rot, bool flipX, bool noError = false, bool replaceExisting = false, bool autoDoors = true)
        => new(part.ID, loc, rot, flipX, noError, replaceExisting, autoDoors);

    protected GeneratorCommand.AddPart AddPart(ID<PartRules> part, IntVector2 loc, int rot, bool flipX, bool noError = false, bool replaceExisting = false, bool autoDoors = true)
        => new(part, loc, rot, flipX, noError, replaceExisting, autoDoors);

    /// <summary>
    /// Yields a ring of parts one cell thick around an empty interior, stepping by the part's
    /// rotated size. It yields innerWidth + 2 parts along y = startY, innerHeight + 1 along x =
    /// startX, innerWidth + 1 along the far row and innerHeight along the far column. For example,
    /// a 1x1 interior with a 1x1 part at (0,0) gives 8 parts around the empty cell (1,1). addDoor
    /// is passed on as the autoDoors flag.
    /// </summary>
    protected IEnumerable<GeneratorCommand.AddPart> AddHollowRect(int startX, int startY, int innerWidth, int innerHeight, PartRules part, int rot, bool flipX, bool noError = false, bool replaceExisting = false, bool addDoor = true)
    {
        var size = part.GetSize(rot);
        for (int i = 0; i < innerWidth + 2; i++)
        {
            yield return AddPart(part, new(startX + i * size.X, startY), rot, flipX, noError, replaceExisting, addDoor);
        }
        for (int i = 1; i < innerHeight + 2; i++)
        {
            yield return AddPart(part, new(startX, startY + i * size.Y), rot, flipX, noError, replaceExisting, addDoor);
        }
        for (int i = 1; i < innerWidth + 2; i++)
        {
            yield return AddPart(part, new(startX + i * size.X, startY + (innerHeight + 1) * size.Y), rot, flipX, noError, replaceExisting, addDoor);
        }
        for (int i = 1; i < innerHeight + 1; i++)
        {
            yield return AddPart(part, new(startX + (innerWidth + 1) * size.X, startY + i * size.Y), rot, flipX, noError, replaceExisting, addDoor);
        }
    }

    protected GeneratorCommand.RemovePart RemovePart(CommonBasePart part)
        => new(part);

    protected GeneratorCommand.AddDoor AddDoor(DoorRules door, DoorLocation doorLoc)
        => new(door.ID, doorLoc);

    protected GeneratorCommand.AddDoor AddDoor(ID<DoorRules> door, DoorLocation doorLoc)
        => new(door, doorLoc);

    protected GeneratorCommand.RemoveDoor RemoveDoor(DoorLocation doorLoc)
        => new(doorLoc);

    /// <summary>
    /// Returns true at the first id the part's rules match; an empty array gives false.
    /// </summary>
    protected static bool MatchesAnyID(BlueprintPart part, ID<PartRules>[] ids)
    {
        foreach (var id in ids)
        {
            if (part.Rules.MatchesID(id))
            {
                return true;
            }
        }

        return false;
    }
}
