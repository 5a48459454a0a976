using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.IO;
using System.Collections.Generic;

namespace Garvetix.Ships
{
	partial class ShipRoofRules
	{
		/// <summary>
		/// Gathers the .png files of every decal group's folders (the file name without extension
		/// is the decal's ID; a name already taken by an earlier group or folder is skipped), packs
		/// them into the decals atlas, and fills RoofDecals and RoofDecalsByGroup. A decal covers
		/// as many tiles as its image holds DecalSizePerTile, at least one each way.
		/// </summary>
		void BuildRoofDecalsAtlas()
		{
			if (RoofDecalGroups == null)
				return;

			var sprites = new List<(DecalGroupRules Group, string ID, AtlasSprite Sprite)>();
			var taken = new HashSet<string>(System.StringComparer.InvariantCulture);
			foreach (var group in RoofDecalGroups)
			{
				RoofDecalsByGroup[group] = new List<string>();
				if (group.Folders == null)
					continue;
				foreach (var folder in group.Folders)
				{
					var files = System.IO.Directory.GetFiles(folder, "*.png");
					System.Array.Sort(files, System.StringComparer.InvariantCulture);
					foreach (var file in files)
					{
						var id = System.IO.Path.GetFileNameWithoutExtension(file);
						if (!taken.Add(id))
							continue;
						sprites.Add((group, id, new AtlasSprite { Files = new FilePath[] { file } }));
					}
				}
			}

			AtlasTools.BuildAtlases(sprites.ConvertAll(s => s.Sprite), DecalsAtlasParams, false, out AtlasTextures, out _, out _);

			foreach (var (group, id, sprite) in sprites)
			{
				var pageSize = AtlasTextures[sprite.SubLayerIndex].PixelSize;
				var pixelSize = new Vector2(sprite.UVRect.Width * pageSize.X, sprite.UVRect.Height * pageSize.Y);
				var rot0Size = new IntVector2(
					Mathx.Max(1, (int)Mathx.Round(pixelSize.X / DecalSizePerTile.X)),
					Mathx.Max(1, (int)Mathx.Round(pixelSize.Y / DecalSizePerTile.Y)));
				RoofDecals.Add(id, new RoofDecalInfo(sprite.UVRect, rot0Size, sprite.SubLayerIndex));
				RoofDecalsByGroup[group].Add(id);
			}
		}
	}
}
