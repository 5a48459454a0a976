/*
 * Describes a planet style: heightmap generators that run before any layer, the ordered layer
 * rules, and the spin range. A style made in code starts with one texture layer, while the reader
 * constructor only reads serialised data and adds none.
 */
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Developer.Editing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Generators.Textures;

namespace Garvetix.Generators.Planets
{
	[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
	class PlanetStyleRules
	{
		[Serialize(Optional = true, ReadContentOnly = true), Editable(ElementsPolymorphic = true)]
		public readonly List<HeightMapGenerator> HeightMaps = new List<HeightMapGenerator>();
		[Serialize(ReadContentOnly = true), Editable(ElementsPolymorphic = true)]
		public readonly List<PlanetLayerRules> Layers = new List<PlanetLayerRules>();
		/// <summary>
		/// Planet draws a magnitude from this range and gives it a random sign.
		/// </summary>
		[Serialize(Optional = true), Editable]
		public Range<float> Spin = new Range<float>(0.0025f, 0.005f);

		public PlanetStyleRules() => Layers.Add(new PlanetTextureGeneratorLayerRules());

		[GenericConstructor]
		protected PlanetStyleRules(GenericSerialReader reader) => reader.ReflectiveRead(this);
	}
}
