using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts
{
    internal partial class ExternalWallsManager
    {
        private static readonly (IntVector2 Offset, AdjacencyFlags Flag)[] s_neighbors =
        {
            (new IntVector2(-1, -1), AdjacencyFlags.TopLeft),
            (new IntVector2(0, -1), AdjacencyFlags.Top),
            (new IntVector2(1, -1), AdjacencyFlags.TopRight),
            (new IntVector2(1, 0), AdjacencyFlags.Right),
            (new IntVector2(1, 1), AdjacencyFlags.BottomRight),
            (new IntVector2(0, 1), AdjacencyFlags.Bottom),
            (new IntVector2(-1, 1), AdjacencyFlags.BottomLeft),
            (new IntVector2(-1, 0), AdjacencyFlags.Left),
        };

        /// <summary>
        /// The cell's situation code: one bit for each neighbour its external wall runs on into,
        /// that is, each neighbour across an edge where both cells have a wall. A cell with no
        /// finished part, or whose part has no external walls, gets 0.
        /// </summary>
        private byte CalculateSitCode(IntVector2 cell)
        {
            var part = Ship.Parts[cell];
            if (part == null || part.IsUnderConstruction)
                return 0;

            return CalculateSitCode(part.Rules.GetExternalWalls(cell, part.Location, part.Rotation, part.FlipX), cell, ShouldNotHaveWall);
        }

        /// <summary>
        /// The situation code of a cell with the given external walls, as each wall manager works
        /// it out with its own parts: one bit for each neighbour across an edge where
        /// shouldNotHaveWall finds a wall on both sides. No walls give 0.
        /// </summary>
        internal static byte CalculateSitCode(AdjacencyFlags ourWalls, IntVector2 cell,
            Func<AdjacencyFlags, IntVector2, IntVector2, AdjacencyFlags, bool> shouldNotHaveWall)
        {
            if (ourWalls == AdjacencyFlags.None)
                return 0;

            byte sitCode = 0;
            foreach (var (offset, flag) in s_neighbors)
            {
                if (!shouldNotHaveWall(ourWalls, cell, cell + offset, flag))
                    sitCode |= (byte)flag;
            }
            return sitCode;
        }

        /// <summary>
        /// Puts the wall and roof wall sprites for the code on the cell, worn by the mean health of
        /// the parts on the cell and around it, or takes them away from a cell with no walls.
        /// </summary>
        private void UpdateCell(IntVector2 cell, byte sitCode)
        {
            var part = Ship.Parts[cell];
            if (part == null || part.IsUnderConstruction
                || part.Rules.GetExternalWalls(cell, part.Location, part.Rotation, part.FlipX) == AdjacencyFlags.None)
            {
                RemoveQuad(_walls, cell);
                RemoveQuad(_roofWalls, cell);
                return;
            }

            var r = new Refresh { manager = this };
            SumPartHealth(cell, ref r);
            foreach (var (offset, _) in s_neighbors)
                SumPartHealth(cell + offset, ref r);
            float damageFraction = 1f - r.totalNormalizedHealth / r.cellCount;

            SetQuad(Ship, _walls, Ship.Renderer.GetLayerQuads(Rules.Layer), Ship.Rules.RenderLayers[Rules.Layer].Inflate,
                Rules.GetUnambiguousSprite(sitCode), cell, damageFraction);
            SetQuad(Ship, _roofWalls, Ship.Renderer.GetLayerQuads(RoofRules.Layer), Ship.Rules.RenderLayers[RoofRules.Layer].Inflate,
                RoofRules.GetUnambiguousSprite(sitCode), cell, damageFraction);
        }

        /// <summary>
        /// Shows the sprite of the cell's wall at the damage, on the cell's quad in quads, which is
        /// made in layerQuads when the cell has none yet. The cell picks the random variant, so it
        /// stays the same across refreshes. The wall managers of blueprints and redprints use it
        /// too.
        /// </summary>
        internal static void SetQuad(Ship ship, Dictionary<IntVector2, ManagedShipQuad> quads, AtlasQuadManager layerQuads, float inflate,
            UnambiguousBlendSprite usprite, IntVector2 cell, float damageFraction)
        {
            int variants = usprite.RandomDamageLevelSprites?.Length ?? 1;
            int variant = Mathx.Abs(cell.GetHashCode() % variants);
            var sprite = usprite.GetAtlasSpriteForDamage(variant, damageFraction);

            if (quads.TryGetValue(cell, out var quad))
            {
                quad.SetSprite(sprite, ship.Sim?.Clock);
            }
            else
            {
                quads.Add(cell, new ManagedShipQuad(layerQuads, sprite, 0, false,
                    new Vector2(cell.X + 0.5f, cell.Y + 0.5f), Vector2.Zero, Direction.Zero, ship.WorldUniformScale,
                    Color.White, inflate, 1f, ship.Sim?.Clock));
            }
        }

        internal static void RemoveQuad(Dictionary<IntVector2, ManagedShipQuad> quads, IntVector2 cell)
        {
            if (quads.TryGetValue(cell, out var quad))
            {
                // Clearing the sprite stops the quad drawing on its layer.
                quad.Sprite = null;
                quads.Remove(cell);
            }
        }
    }
}
