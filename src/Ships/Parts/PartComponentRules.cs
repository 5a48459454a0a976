/*
 * Data-driven description of one component kind on a part type, read by the reflective serializer.
 * The ID and the owning PartRules are filled in during construction from the current serialization
 * operation. The Has and IsBlueprintDrawable flags find out whether a subclass overrides the
 * matching factory or draw method, so the throwing defaults are only reached when a flag is false.
 * SerialID cannot be read until SetSerialID has run.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvetix.Ships.Parts
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Type", ValueFieldName = "")]
	[Halfling.PortableHashing.ReflectivePortableHashing(Explicit = true)]
	internal abstract class PartComponentRules
	{
		[Halfling.PortableHashing.PortableHash]
		public ID<PartComponentRules> ID = SerialState.CurrentOperation.GetCustomObject<ID<PartComponentRules>>();

		private string p_serialID;

		[Serialize(Optional = true)]
		public int? OnlyWithRotation;

		[Serialize(Optional = true)]
		public bool? OnlyWithFlip;

		[Serialize(Optional = true)]
		public bool IncludeWhenUnderConstruction = false;

		[Serialize(Optional = true)]
		public bool IncludeWhenNotUnderConstruction = true;

		public readonly PartRules PartRules = SerialState.CurrentOperation.GetCustomObject<PartRules>();

		public string SerialID
		{
			// Throws until SetSerialID has run, so a missing setup step fails loudly instead of
			// yielding null.
			get => p_serialID ?? throw new Exception("Attempted to use SerialID before it was set.");
			private set => p_serialID = value;
		}

		/// <summary>
		/// The delegate binds through virtual dispatch to the most-derived override, so its
		/// DeclaringType is PartComponentRules only when no subclass overrides. A subclass
		/// overriding CreateComponent makes this true, and classes derived from that subclass
		/// inherit true.
		/// </summary>
		public virtual bool HasPhysicalComponent
			=> new CreateComponentDelegate(CreateComponent).Method.DeclaringType != typeof(PartComponentRules);

		public virtual bool HasBlueprintComponent
			=> new CreateBlueprintComponentDelegate(CreateBlueprintComponent).Method.DeclaringType != typeof(PartComponentRules);

		public virtual bool HasDestroyedComponent
			=> new CreateDestroyedComponentDelegate(CreateDestroyedComponent).Method.DeclaringType != typeof(PartComponentRules);

		public virtual bool IsBlueprintDrawable
		{
			get => new DrawBlueprintDelegate(DrawBlueprint).Method.DeclaringType != typeof(PartComponentRules);
		}

		public virtual bool IncludeInLightweightBlueprintUpdates => false;

		public virtual bool CanBeCrewSourceTarget
		{
			get => false;
		}

		public virtual IEnumerable<ID<ResourceRules>> CanBeResourceSupplierForTypes
		{
			get => Enumerable.Empty<ID<ResourceRules>>();
		}

		public virtual IEnumerable<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes
		{
			get => Enumerable.Empty<ID<ResourceRules>>();
		}

		/// <summary>
		/// Reads the attribute only from the exact runtime type, not from base classes; a subclass
		/// of a named type without its own attribute reports its plain class name.
		/// </summary>
		public string TypeID
		{
			get
			{
				var type = GetType();
				var attr = type.GetCustomAttribute<SerialDerivedTypeAttribute>(inherit: false);
				return attr?.TypeName ?? type.Name;
			}
		}

		public virtual void SetSerialID(string? prefix = null)
		{
			// A null prefix concatenates as empty, so the result is the ID's string form alone; a
			// prefix of "a." gives "a." followed by the ID.
			SerialID = prefix + ID;
		}

		/// <summary>
		/// Throws unless overridden; HasPhysicalComponent is true exactly when it is overridden,
		/// and the two factory methods below follow the same pattern.
		/// </summary>
		public virtual PartComponent CreateComponent() => throw new NotSupportedException();

		public virtual BlueprintPartComponent CreateBlueprintComponent()
			=> throw new NotSupportedException();

		public virtual DestroyedPartComponent CreateDestroyedComponent() => throw new NotSupportedException();

		public virtual IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
			=> Enumerable.Empty<AtlasSprite>();

		public virtual IEnumerable<AtlasSprite> GetBlueprintAtlasSprites()
			=> Enumerable.Empty<AtlasSprite>();

		public virtual Direction GetTotalRotation(PartRules part)
		{
			return Direction.Zero;
		}

		/// <summary>
		/// By default the component stores nothing, so the cost is zero and there is no conditional
		/// part.
		/// </summary>
		public virtual void GetStoredResourcesCosts(out int unconditionalCost,
			out ConditionalResourceCost? conditionalCost)
		{
			unconditionalCost = 0;
			conditionalCost = null;
		}

		public virtual void DrawBlueprint(PartRules partRules, Vector2 topLeft, float radians, int rot,
			bool flipX, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
		{
		}

		/// <summary>
		/// Exists only so the matching method can be wrapped and its declaring type inspected by
		/// the Has and IsBlueprintDrawable checks.
		/// </summary>
		private delegate PartComponent CreateComponentDelegate();

		private delegate BlueprintPartComponent CreateBlueprintComponentDelegate();

		private delegate DestroyedPartComponent CreateDestroyedComponentDelegate();

		private delegate void DrawBlueprintDelegate(PartRules partRules, Vector2 topLeft, float radians, int rot,
			bool flipX, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int?> getToggleMode);
	}
}
