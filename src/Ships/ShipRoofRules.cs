/*
 * Holds roof settings read from serialized data. The generic constructor also loads roof textures
 * from folders and builds the decals atlas. It reads the fields first, then loads PNG files keyed
 * by file name, then builds the atlas and names its pages. Name lookups fall back to the default
 * roof texture when a name is null, empty or unknown. The reverse lookup from texture to name
 * scans every entry. The texture IDs and decal infos feed the portable hash.
 */
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using Garvetix.Data;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	partial class ShipRoofRules
	{
		[Serialize] public float RoofFadeInDuration;
		[Serialize] public float RoofFadeOutDuration;
		[Serialize(Optional = true)] public AbsolutePath[] RoofTexturesFolders;
		[Serialize(Alias = "DefaultRoofTexture", Optional = true)] public string DefaultRoofTextureID;
		[Serialize] public Vector2 RoofTextureSizePerTile;
		[Serialize(Optional = true)] public DecalGroupRules[] RoofDecalGroups;
		[Serialize] public AtlasTextureParams DecalsAtlasParams;
		[Serialize] public IntVector2 DecalSizePerTile;
		[Serialize] public Range<float> BaseColorSRange;
		[Serialize] public Range<float> BaseColorVRange;
		[Serialize] public Range<float> BaseTextureARange;
		[Serialize] public Range<float> DecalsSRange;
		[Serialize] public Range<float> DecalsVRange;
		[Serialize] public Color DefaultBaseColor;
		[Serialize] public Color[] DefaultDecalsColors;
		public Texture[] AtlasTextures;

		/// <summary>
		/// Only the key names are hashed, in the dictionary's sorted order, so texture contents
		/// never affect the hash.
		/// </summary>
		[PortableHash] public IEnumerable<string> RoofTextureIDs => RoofTextures.Keys;

		public readonly SortedDictionary<string, Texture> RoofTextures = new SortedDictionary<string, Texture>();
		[PortableHash] public readonly SortedDictionary<string, RoofDecalInfo> RoofDecals = new SortedDictionary<string, RoofDecalInfo>(StringComparer.InvariantCulture);
		public readonly Dictionary<DecalGroupRules, List<string>> RoofDecalsByGroup = new Dictionary<DecalGroupRules, List<string>>();

		/// <summary>
		/// When the ID is set it must match a loaded file name, or the indexer throws. A null ID
		/// yields null.
		/// </summary>
		public Texture DefaultRoofTexture => DefaultRoofTextureID != null ? RoofTextures[DefaultRoofTextureID] : null;

		[GenericConstructor]
		ShipRoofRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// Must run first, because LoadRoofTextures reads RoofTexturesFolders from the fields
			// filled here.
			reader.ReflectiveRead(this, false, pt);
			LoadRoofTextures();
			BuildRoofDecalsAtlas();
			// Pages are named decals#0, decals#1 and so on, in array order.
			if (AtlasTextures != null)
				for (int i = 0; i < AtlasTextures.Length; i++)
					AtlasTextures[i].DebugName = $"decals#{i}";
		}

		public Texture ReadRoofTexture(GenericSerialReader reader, string keyName)
		{
			// A missing key gives the default texture. A present key that names an unknown texture
			// also falls back, through GetRoofTexture.
			if (reader.HasValueAt(keyName))
			{
				var texName = reader.ReadFromPath<string>(keyName);
				return GetRoofTexture(texName);
			}
			else
				return DefaultRoofTexture;
		}

		public Texture GetRoofTexture(string texName)
		{
			if (!string.IsNullOrEmpty(texName) && RoofTextures.TryGetValue(texName, out var tex))
				return tex;
			else
				return DefaultRoofTexture;
		}

		public string GetRoofTextureName(Texture tex)
		{
			if (tex is null)
				return null;

			// A linear scan that compares references with ==. If two names share one texture, the
			// first key in sorted order wins.
			foreach (var (texName, otherTex) in RoofTextures)
				if (otherTex == tex)
					return texName;
			return null;
		}

		void LoadRoofTextures()
		{
			if (RoofTexturesFolders != null)
			{
				// Forwards because the item at index 0 should take priority, and the first insert of a name is kept.
				for (int i = 0; i < RoofTexturesFolders.Length; i++)
				{
					var folder = RoofTexturesFolders[i];
					// Directory.GetFiles throws if the folder does not exist. It lists only files
					// ending in .png, and lists them in no guaranteed order.
					foreach (var file in System.IO.Directory.GetFiles(folder, "*.png"))
					{
						var name = System.IO.Path.GetFileNameWithoutExtension(file);
						// A name already added by an earlier-listed folder is skipped here, so
						// reprocessing loops add each id once.
						if (!RoofTextures.ContainsKey(name))
						{
							// Loaded with linear sampling and wrapping in both UV axes, so the
							// texture repeats when UVs go beyond 0 to 1.
							var tex = App.Graphics.Textures.Load(file, 0, null, null, null, null, TextureSampleMode.Linear, TextureUVMode.Wrap, TextureUVMode.Wrap);
							RoofTextures.Add(name, tex);
						}
					}
				}
			}
		}
	}
}
