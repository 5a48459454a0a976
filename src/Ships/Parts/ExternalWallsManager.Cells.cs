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

            var ourWalls = part.Rules.GetExternalWalls(cell, part.Location, part.Rotation, part.FlipX);
            if (ourWalls == AdjacencyFlags.None)
                return 0;

            byte sitCode = 0;
            foreach (var (offset, flag) in s_neighbors)
            {
                if (!ShouldNotHaveWall(ourWalls, cell, cell + offset, flag))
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

            SetQuad(_walls, Rules, cell, sitCode, damageFraction);
            SetQuad(_roofWalls, RoofRules, cell, sitCode, damageFraction);
        }

        private void SetQuad(Dictionary<IntVector2, ManagedShipQuad> quads, ExternalWallRules rules, IntVector2 cell, byte sitCode, float damageFraction)
        {
            var usprite = rules.GetUnambiguousSprite(sitCode);
            // The cell picks the random variant, so it stays the same across refreshes.
            int variants = usprite.RandomDamageLevelSprites?.Length ?? 1;
            int variant = Mathx.Abs(cell.GetHashCode() % variants);
            var sprite = usprite.GetAtlasSpriteForDamage(variant, damageFraction);

            if (quads.TryGetValue(cell, out var quad))
            {
                quad.SetSprite(sprite, Ship.Sim?.Clock);
            }
            else
            {
                quads.Add(cell, new ManagedShipQuad(Ship.Renderer.GetLayerQuads(rules.Layer), sprite, 0, false,
                    new Vector2(cell.X + 0.5f, cell.Y + 0.5f), Vector2.Zero, Direction.Zero, Ship.WorldUniformScale,
                    Color.White, Ship.Rules.RenderLayers[rules.Layer].Inflate, 1f, Ship.Sim?.Clock));
            }
        }

        private static void RemoveQuad(Dictionary<IntVector2, ManagedShipQuad> quads, IntVector2 cell)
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
