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
		/// <summary>
		/// Styles deserialize in parallel. The in-game lists are derived from them after reading,
		/// in the constructor, and are not serialized.
		/// </summary>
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

		public BackgroundStyleRules[] InGameStyles;
		public BackgroundStyleRules[] DefaultInGameStyles;

		//--------------------------------------------------------------------------------

		[GenericConstructor]
		BackgroundRules(GenericSerialReader reader, ProgressTracker? pt)
		{
			reader.ReflectiveRead(this, false, pt);

			// Defaults are chosen only from in-game styles, so a style marked default but not
			// in-game is left out.
			InGameStyles = Styles.Where(s => s.InGameBackground).ToArray();
			DefaultInGameStyles = InGameStyles.Where(s => s.IsDefault).ToArray();
			BuildAtlas();
		}

		//--------------------------------------------------------------------------------

		public BackgroundStyleRules? GetStyleByID(ID<BackgroundStyleRules> id) => Styles.FirstOrDefault(bsr => bsr.ID == id);
	}
}
