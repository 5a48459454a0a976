/*
 * Serialisable, editable base for layer settings: shading values, two seeds, a spin range and a
 * creation chance. Each subclass supplies the layer type it builds. CreatePlanetLayer mixes in the
 * rule's Seed, decides from that seed whether the layer appears, and returns null when it does
 * not.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets
{
	[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = ""), ReflectiveEditing(Explicit = true)]
	[EditorInstantiateSubclasses]
	abstract class PlanetLayerRules
	{
		[Serialize(Optional = true), Editable(MultiLine = false)]
		public string Name { get; set; } = "";
		[Serialize(Optional = true), Editable]
		public bool Enabled { get; set; } = true;
		[Serialize(Optional = true), Editable]
		public float Chance { get; set; } = 1;
		[Serialize(Optional = true), Editable]
		public float Scale { get; set; } = 0.9f;
		[Serialize(Optional = true), Editable, Ranged(0, 1, HasSlider = true)]
		public float DiffuseDarkness { get; set; } = 0.96f;
		[Serialize(Optional = true), Editable]
		public float DarknessExponent { get; set; } = 1;
		[Serialize(Optional = true), Editable]
		public float SpecularShine { get; set; } = 5;
		[Serialize(Optional = true), Editable]
		public uint Seed { get; set; }
		[Serialize(Optional = true), Editable]
		public uint LayerParamsSeed { get; set; }
		[Serialize(Optional = true), Editable]
		public Range<float> LayerSpin { get; set; }
		[Serialize(Optional = true), Editable]
		public bool InvertDarkness { get; set; }
		[Serialize(Optional = true), Editable, Ranged(0, 1, HasSlider = true)]
		public float SpecularStrength { get; set; }

		public PlanetLayer CreatePlanetLayer(IntVector2 planetPixelSize, uint seed, IDictionary<string, Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode)
		{
			// The XORed seed feeds the chance roll below and is passed on to the layer, so its
			// spin and generated textures all start from this value.
			seed ^= Seed;
			// A Chance at or below zero never creates a layer, and at or above one always does
			// without drawing a number. In between, for example at 0.3, the layer appears only for
			// seeds whose first Single is at most 0.3.
			if (Chance > 0)
			{
				if (Chance >= 1 || new FastRand((ulong)seed).Single() <= Chance)
					return CreatePlanetLayerImpl(planetPixelSize, seed, heightmaps, cancellationToken, multiThreaded, overrideSampleMode);
			}
			return null;
		}

		protected abstract Planets.PlanetLayer CreatePlanetLayerImpl(IntVector2 planetPixelSize, uint seed, IDictionary<string, Fast2DArray<float>> heightmaps, System.Threading.CancellationToken cancellationToken, bool multiThreaded, TextureSampleMode? overrideSampleMode);

		public override string ToString()
		{
			// Blank names fall back to the concrete type name.
			if (string.IsNullOrWhiteSpace(Name))
				return GetType().Name;
			return Name;
		}
	}
}
