/*
 * Holds the data for an arc-shaped shield: radius and arc, blocking flags, resource drain, damage
 * resistances, media effects, and optional sprites for blueprint and coverage arcs. The generic
 * serial reader builds it through the private constructor. That constructor reads fields
 * reflectively, folds any standalone ExplosiveDamageResistance value into DamageResistances, and
 * prebuilds quad arrays for whichever arc sprites are present.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using Garvetix.Simulation.MediaEffects;
using Exception = System.Exception;


namespace Garvetix.Ships.Parts.Defenses {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ArcShield")]
	[ReflectivePortableHashing(Explicit = true)]
	partial class ArcShieldRules : OperationalChainablePartComponentRules {
		/// <summary>
		/// Defaults to 1.0 when the data omits it.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat ResourceDrainPerDamage = 1.0f;
		
		[Serialize] [PortableHash] public float Radius;
		[Serialize] [PortableHash] public Angle Arc;
		
		[Serialize(Optional = true)]
		[PortableHash]
		public bool BlockedByOperationalParts;
		
		[Serialize(Optional = true)]
		[PortableHash]
		public bool BlockedByStructuralParts;
		
		[Serialize(Optional = true)]
		[PortableHash]
		public Range<BuffableFloat> PenetrationResistance;
		
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartComponentRules>? DrainResourcesFrom;

		[Serialize(Optional = true)]
		public MultiMediaEffectRules ShieldMediaEffects;
		
		[Serialize(Optional = true)]
		public MultiMediaEffectRules HitMediaEffects;
		
		/// <summary>
		/// Built from the single value 1f when the data omits it.
		/// </summary>
		[Serialize(Optional=true)]
		[PortableHash]
		public Range<BuffableFloat> ExplosiveDamageAbsorption = new Range<BuffableFloat>(1f);
		
		[Serialize(Optional=true)]
		public Sprite BlueprintArcSprite;
		/// <summary>
		/// Passed with BlueprintArcSprite to CreateArcQuads; it matters only when that sprite is
		/// set.
		/// </summary>
		[Serialize(Optional=true)]
		public int BlueprintArcSpriteSegments;
		
		[Serialize(Optional=true)]
		public Sprite CoverageArcSprite;
		[Serialize(Optional=true)]
		public int CoverageArcSpriteSegments;
		
		/// <summary>
		/// Assigned only in the constructor, and left null when the matching sprite is absent.
		/// </summary>
		private readonly GraphicsArray<Quad> _blueprintArcQuads;
		private readonly GraphicsArray<Quad> _coverageArcQuads;
		
		
		[Serialize(Optional = true)]
		[PortableHash]
		public Dictionary<ID<DamageType>, Range<BuffableFloat>> DamageResistances = new Dictionary<ID<DamageType>, Range<BuffableFloat>>();

		/// <summary>
		/// Both blueprint flags depend only on whether BlueprintArcSprite is set.
		/// </summary>
		public override bool HasBlueprintComponent {
			get {
				return (BlueprintArcSprite != null);
			}
		}
		
		public override bool IsBlueprintDrawable {
			get {
				return (BlueprintArcSprite != null);
			}
		}
		
		[GenericConstructor]
		private ArcShieldRules(GenericSerialReader reader, ProgressTracker pt) {
			reader.ReflectiveRead(this, pt: pt);
			// The reflective read runs first, so DamageResistances may already hold an Explosive
			// entry from data. TryAdd keeps that entry and drops the standalone value.
			if (reader.HasValueAt("ExplosiveDamageResistance")) {
				DamageResistances.TryAdd(
					DamageType.Explosive, 
					(Range<BuffableFloat>)reader.ReadFromPath<BuffableFloat>("ExplosiveDamageResistance")
					);
			}
			// Built after the read, because the quads depend on the sprite and segment fields just
			// loaded.
			if (BlueprintArcSprite != null) {
				this._blueprintArcQuads = CreateArcQuads(this.BlueprintArcSprite, this.BlueprintArcSpriteSegments);
			}
			if (CoverageArcSprite != null) {
				_coverageArcQuads = CreateArcQuads(CoverageArcSprite, CoverageArcSpriteSegments);
			}
		}
		
		public override PartComponent CreateComponent() {
			return new ArcShield(this);
		}
		
		public override BlueprintPartComponent CreateBlueprintComponent() {
			return new RulesRenderedCustomBlueprint(this);
		}
	}
}
