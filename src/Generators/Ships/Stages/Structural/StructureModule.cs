/*
 * Abstract base for structure modules. Each one holds a part ID, a random weight and flags for
 * which incoming build point directions it accepts, and each subclass turns one build point into
 * part commands plus follow-on build points. Both constructors give Part a default of the first
 * part in the ship rules of the current serialization operation's ShipGenerator, so either needs
 * such an operation in progress. When serialized, the concrete subclass is named by a Type field.
 */
namespace Garvetix.Generators.Ships.Stages.Structural;

using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Ship = Garvetix.Ships.Ship;

[EditorInstantiateSubclasses]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
internal abstract partial class StructureModule
{
	[Serialize(Optional = true)]
	[Editable]
	public ID<PartRules> Part;

	/// <summary>
	/// Subclasses shown here are iterators that append to outBuildPoints only after their parts are
	/// yielded, so callers must enumerate the sequence fully before reading the list.
	/// </summary>
	public abstract IEnumerable<GeneratorCommand> GenerateStructure(Ship ship, BuildPoint buildPoint, List<BuildPoint> outBuildPoints,
		Rand rand);

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 100f, HasSlider = true, SliderInterval = 1f)]
	public float RandomWeight = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable]
	public AllowedBuildPointDirections AllowedFromDirections = AllowedBuildPointDirections.All;

	protected StructureModule()
	{
		this.Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0].ID;
	}

	protected StructureModule(Halfling.Serialization.Generic.GenericSerialReader reader)
	{
		reader.ReflectiveRead(this);
		// A Part left at default after reading falls back to the same first-part ID that the
		// parameterless constructor uses.
		if (this.Part == default)
		{
			this.Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0].ID;
		}
	}

	public bool AllowsFromDirection(BuildPointDirection fromDir)
	{
		// Maps the single direction to its matching flag. Any value outside the five named
		// directions throws instead of returning false.
		switch (fromDir)
		{
			case BuildPointDirection.Center:
				return (this.AllowedFromDirections & AllowedBuildPointDirections.Center) != 0;
			case BuildPointDirection.Left:
				return (this.AllowedFromDirections & AllowedBuildPointDirections.Left) != 0;
			case BuildPointDirection.Right:
				return (this.AllowedFromDirections & AllowedBuildPointDirections.Right) != 0;
			case BuildPointDirection.Up:
				return (this.AllowedFromDirections & AllowedBuildPointDirections.Up) != 0;
			case BuildPointDirection.Down:
				return (this.AllowedFromDirections & AllowedBuildPointDirections.Down) != 0;
			default:
				throw new System.NotSupportedException($"Unknown BuildPointDirection '{fromDir}'.");
		}
	}

	public override string ToString()
	{
		return this.GetType().Name;
	}

	/// <summary>
	/// Small factories that let subclasses build commands with defaults for the trailing options:
	/// noError and replaceExisting false, autoDoors true.
	/// </summary>
	protected GeneratorCommand.AddPart AddPart(ID<PartRules> part, IntVector2 loc, int rot, bool flipX, bool noError = false, bool replaceExisting = false, bool autoDoors = true)
	{
		return new GeneratorCommand.AddPart(part, loc, rot, flipX, noError, replaceExisting, autoDoors);
	}
	
	protected GeneratorCommand.RemovePart RemovePart(Part part)
	{
		return new GeneratorCommand.RemovePart(part);
	}
}
