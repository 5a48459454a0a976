using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.IO;
using Halfling.Logging;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// Packs the image files of sprites into atlas textures and points each sprite at its place:
    /// UVRect is the first frame's area, UVOffsetPerFrame the step to the next frame, FramesPerRow
    /// how many frames a row holds, and SubLayerIndex the atlas page. Sprites drawn from the same
    /// files share one place.
    /// </summary>
    internal static class AtlasTools
    {
        /// <summary>
        /// Every atlas page built, for the debug menu.
        /// </summary>
        private static readonly List<Texture> s_builtAtlases = new List<Texture>();

        private sealed class Block
        {
            public readonly List<AtlasSprite> Sprites = new List<AtlasSprite>();
            public TextureData[] Frames = Array.Empty<TextureData>();
            public TextureData[]? NormalFrames;
            public IntVector2 FrameSize;
            public int FramesPerRow;
            public int Rows;
            public int Page;
            public IntVector2 Location;
        }

        /// <summary>
        /// The atlas pages of the sprites, and with hasNormals the pages of their normal maps
        /// split in two: the X and Y of the normals, then their Z and alpha, each in the red and
        /// green of its texture. All the arrays are null when no sprite has files; the normal
        /// arrays are null without hasNormals.
        /// </summary>
        public static void BuildAtlases(IEnumerable<AtlasSprite> sprites, AtlasTextureParams atlasParams, bool hasNormals,
            out Texture[] atlasTextures, out Texture[] atlasNormalTextures01, out Texture[] atlasNormalTextures23)
        {
            atlasTextures = null!;
            atlasNormalTextures01 = null!;
            atlasNormalTextures23 = null!;

            var blocks = new Dictionary<string, Block>();
            foreach (AtlasSprite sprite in sprites)
            {
                if (sprite == null || sprite.FrameCount == 0)
                    continue;
                string key = sprite.GetCombinedPaths();
                if (!blocks.TryGetValue(key, out Block? block))
                    blocks.Add(key, block = LoadBlock(sprite, hasNormals));
                block.Sprites.Add(sprite);
            }
            if (blocks.Count == 0)
                return;

            int padding = Mathx.Max(atlasParams.Padding, 0);
            List<IntVector2> pageSizes = Pack(blocks.Values, atlasParams.Size, padding);

            atlasTextures = new Texture[pageSizes.Count];
            if (hasNormals)
            {
                atlasNormalTextures01 = new Texture[pageSizes.Count];
                atlasNormalTextures23 = new Texture[pageSizes.Count];
            }
            for (int page = 0; page < pageSizes.Count; page++)
            {
                IntVector2 size = pageSizes[page];
                var pageBlocks = blocks.Values.Where(b => b.Page == page).ToList();

                using (TextureData data = new TextureData(size, 1))
                {
                    data.Clear(IntColor.Zero);
                    foreach (Block block in pageBlocks)
                        Blit(block, block.Frames, data, padding);
                    atlasTextures[page] = CreateTexture(data, atlasParams);
                }

                if (hasNormals)
                {
                    using (TextureData normals = new TextureData(size, 1))
                    {
                        // A flat normal where a sprite has no normal map.
                        normals.Clear(new IntColor(127, 127, 255, 255));
                        foreach (Block block in pageBlocks)
                        {
                            if (block.NormalFrames != null)
                                Blit(block, block.NormalFrames, normals, padding);
                        }
                        using (TextureData xy = SplitChannels(normals, zw: false))
                            atlasNormalTextures01[page] = CreateTexture(xy, atlasParams);
                        using (TextureData za = SplitChannels(normals, zw: true))
                            atlasNormalTextures23[page] = CreateTexture(za, atlasParams);
                    }
                }
            }

            foreach (Block block in blocks.Values)
            {
                IntVector2 pageSize = pageSizes[block.Page];
                var uvRect = new Rect(
                    (float)block.Location.X / pageSize.X, (float)block.Location.Y / pageSize.Y,
                    (float)block.FrameSize.X / pageSize.X, (float)block.FrameSize.Y / pageSize.Y);
                var uvOffsetPerFrame = new Vector2(
                    (float)(block.FrameSize.X + padding) / pageSize.X, (float)(block.FrameSize.Y + padding) / pageSize.Y);
                foreach (AtlasSprite sprite in block.Sprites)
                {
                    sprite.UVRect = uvRect;
                    sprite.UVOffsetPerFrame = uvOffsetPerFrame;
                    sprite.FramesPerRow = block.FramesPerRow;
                    sprite.SubLayerIndex = block.Page;
                }
                foreach (TextureData frame in block.Frames)
                    frame.Dispose();
                if (block.NormalFrames != null)
                {
                    foreach (TextureData frame in block.NormalFrames)
                        frame.Dispose();
                }
            }

            lock (s_builtAtlases)
            {
                s_builtAtlases.AddRange(atlasTextures);
                if (hasNormals)
                {
                    s_builtAtlases.AddRange(atlasNormalTextures01);
                    s_builtAtlases.AddRange(atlasNormalTextures23);
                }
            }
        }

        /// <summary>
        /// Developer menu: saves every atlas page built so far as PNG files.
        /// </summary>
        public static void OnDebugMenus(QuickGui gui)
        {
            using (gui.MenuCategory("Atlases"))
            {
                if (gui.MenuItem("Save All Atlases"))
                {
                    AbsolutePath folder = Paths.RootSavePath / "Atlases";
                    Directory.CreateDirectory(folder);
                    Texture[] atlases;
                    lock (s_builtAtlases)
                        atlases = s_builtAtlases.ToArray();
                    for (int i = 0; i < atlases.Length; i++)
                    {
                        string name = string.Join("_", (atlases[i].DebugName ?? $"atlas{i}").Split(Path.GetInvalidFileNameChars()));
                        using (TextureData data = atlases[i].ToData())
                            data.SaveTo(folder / $"{i:000} {name}.png", ImageFileFormat.Png);
                    }
                    Logger.Log($"Saved {atlases.Length} atlases to '{folder}'.");
                }
            }
        }

        private static Block LoadBlock(AtlasSprite sprite, bool hasNormals)
        {
            var block = new Block
            {
                Frames = sprite.Files.Select(LoadFrame).ToArray(),
            };
            if (hasNormals && sprite.NormalsFiles != null)
                block.NormalFrames = sprite.NormalsFiles.Select(LoadFrame).ToArray();
            // Every frame takes the size of the largest.
            block.FrameSize = new IntVector2(block.Frames.Max(f => f.PixelSize.X), block.Frames.Max(f => f.PixelSize.Y));
            return block;
        }

        private static TextureData LoadFrame(FilePath file) => TextureData.LoadOrPlaceholder(new AbsolutePath(new FilePath[] { file }));

        /// <summary>
        /// Lays the frames of each block out in rows as wide as a page allows, then places the
        /// blocks, tallest first, left to right on shelves down each page; a block that fits no
        /// page gets a page of its own size. Returns the size of each page.
        /// </summary>
        private static List<IntVector2> Pack(IEnumerable<Block> blocks, IntVector2 pageSize, int padding)
        {
            var pageSizes = new List<IntVector2>();
            int page = -1;
            int shelfX = 0, shelfY = 0, shelfHeight = 0;

            foreach (Block block in blocks.OrderByDescending(b => b.FrameSize.Y).ThenByDescending(b => b.FrameSize.X))
            {
                int cellWidth = block.FrameSize.X + padding;
                int cellHeight = block.FrameSize.Y + padding;
                block.FramesPerRow = Mathx.Clamp((pageSize.X - padding) / cellWidth, 1, block.Frames.Length);
                block.Rows = (block.Frames.Length + block.FramesPerRow - 1) / block.FramesPerRow;
                int width = block.FramesPerRow * cellWidth + padding;
                int height = block.Rows * cellHeight + padding;

                if (width > pageSize.X || height > pageSize.Y)
                {
                    block.Page = pageSizes.Count;
                    block.Location = new IntVector2(padding, padding);
                    pageSizes.Add(new IntVector2(Mathx.Max(width, pageSize.X), Mathx.Max(height, pageSize.Y)));
                    continue;
                }

                if (page < 0 || shelfX + width > pageSize.X)
                {
                    // A new shelf below the last, or a new page when it does not fit.
                    shelfY += shelfHeight;
                    shelfX = 0;
                    shelfHeight = 0;
                    if (page < 0 || shelfY + height > pageSize.Y)
                    {
                        page = pageSizes.Count;
                        pageSizes.Add(pageSize);
                        shelfY = 0;
                    }
                }

                block.Page = page;
                block.Location = new IntVector2(shelfX + padding, shelfY + padding);
                shelfX += width;
                shelfHeight = Mathx.Max(shelfHeight, height);
            }
            return pageSizes;
        }

        private static void Blit(Block block, TextureData[] frames, TextureData page, int padding)
        {
            for (int i = 0; i < frames.Length; i++)
            {
                int cellX = block.Location.X + (i % block.FramesPerRow) * (block.FrameSize.X + padding);
                int cellY = block.Location.Y + (i / block.FramesPerRow) * (block.FrameSize.Y + padding);
                TextureData frame = frames[i];
                for (int y = 0; y < frame.PixelSize.Y; y++)
                    for (int x = 0; x < frame.PixelSize.X; x++)
                        page[cellX + x, cellY + y, 0] = frame[x, y, 0];
            }
        }

        /// <summary>
        /// The red and green of a texture holding either the X and Y of the normals, or their Z
        /// and alpha.
        /// </summary>
        private static TextureData SplitChannels(TextureData normals, bool zw)
        {
            var result = new TextureData(normals.PixelSize, 1);
            for (int y = 0; y < normals.PixelSize.Y; y++)
            {
                for (int x = 0; x < normals.PixelSize.X; x++)
                {
                    IntColor n = normals[x, y, 0];
                    result[x, y, 0] = zw ? new IntColor(n.B, n.A, 0, 255) : new IntColor(n.R, n.G, 0, 255);
                }
            }
            return result;
        }

        private static Texture CreateTexture(TextureData data, AtlasTextureParams atlasParams)
        {
            if (atlasParams.MipLevels != 1)
                data.CreateMipmaps(atlasParams.MipLevels);
            return App.Graphics.Textures.Create(data, atlasParams.SampleMode);
        }
    }
}
