/*
 * Holds the loaded background data: every style, the atlas parameters, the shroud and sight-mask
 * settings, and the static texture size. Its deserializing constructor reads these fields, then
 * derives the in-game style lists and packs the object sprites into atlas textures, so both are
 * ready once loading returns.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Developer.Editing;
using Garvetix.Generators.Textures;
using Halfling.PortableHashing;
using Halfling;
using Halfling.Performance;

namespace Garvetix.Backgrounds
{
	[ReflectiveSerialization(Explicit = true)] 
	partial class BackgroundRules
	{
		[Serialize] [ParallelDeserialize] 
		public BackgroundStyleRules[] Styles;
		[Serialize] 
		public AtlasTextureParams AtlasTextureParams;
		[Serialize] 
		public Material ShroudMaterial;
		[Serialize] 
		public float SightMaskScale;
		[Serialize] 
		public float SightMaskEdgeSize;
		[Serialize] 
		public IntVector2 StaticBackgroundTextureSize;

		/// <summary>
		/// The atlas pages the background objects' sprites are packed into, built after reading;
		/// empty when no object has a sprite.
		/// </summary>
		public Texture[] AtlasTextures = System.Array.Empty<Texture>();

		public BackgroundStyleRules[] InGameStyles;
		public BackgroundStyleRules[] DefaultInGameStyles;

		//--------------------------------------------------------------------------------

		[GenericConstructor]
		BackgroundRules(GenericSerialReader reader, ProgressTracker? pt)
		{
			reader.ReflectiveRead(this, false, pt);

			// Both lists are derived after the read, because the read is what fills Styles. A
			// style marked IsDefault without InGameBackground is left out of DefaultInGameStyles.
			InGameStyles = Styles.Where(s => s.InGameBackground).ToArray();
			DefaultInGameStyles = InGameStyles.Where(s => s.IsDefault).ToArray();
			BuildAtlas();
		}

		//--------------------------------------------------------------------------------

		/// <summary>
		/// Packs the sprites of every style's objects into atlas pages, as the ships' render layers
		/// are packed.
		/// </summary>
		void BuildAtlas()
		{
			// Skips styles with no Objects array, null objects and objects without a sprite.
			var sprites = Styles.Where(s => s.Objects != null)
				.SelectMany(s => s.Objects)
				.Where(o => o?.Sprite != null)
				.Select(o => o.Sprite!);
			AtlasTools.BuildAtlases(sprites, AtlasTextureParams, hasNormals: false, out Texture[] atlasTextures, out _, out _);
			// If no atlas array comes back, AtlasTextures keeps its empty default; the pages are
			// named backgrounds#0, backgrounds#1 and so on.
			if (atlasTextures != null)
			{
				AtlasTextures = atlasTextures;
				for (int i = 0; i < atlasTextures.Length; i++)
					atlasTextures[i].DebugName = $"backgrounds#{i}";
			}
		}

		//--------------------------------------------------------------------------------

		public BackgroundStyleRules? GetStyleByID(ID<BackgroundStyleRules> id) => Styles.FirstOrDefault(bsr => bsr.ID == id);
	}
}
