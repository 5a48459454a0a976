/*
 * Keeps external wall and roof wall quads in step with the ship's parts. Adding or removing a
 * part, or a change in its health, only queues the part and asks the renderer for a geometry
 * refresh. RefreshGeometry then recomputes each queued part's own cells and all its adjacent
 * cells, and empties the queue. Parts under construction are skipped when added or removed, so
 * their health is not watched.
 */
using Garvetix.Ships.Construction;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts
{
    internal partial class ExternalWallsManager : SimpleShipComponent, IGeometryRefreshable
    {
        /// <summary>
        /// Accumulator that SumPartHealth fills by ref: the sum of normalized part health and the
        /// number of cells counted.
        /// </summary>
        private struct Refresh
        {
            public ExternalWallsManager manager;
            public float totalNormalizedHealth;
            public int cellCount;
        }

        public ExternalWallRules Rules { get { return Ship.Rules.ExternalWalls; } }
        public ExternalWallRules RoofRules { get { return Ship.Rules.ExternalRoofWalls; } }

        private readonly Dictionary<IntVector2, ManagedShipQuad> _walls = new Dictionary<IntVector2, ManagedShipQuad>();
        private readonly Dictionary<IntVector2, ManagedShipQuad> _roofWalls = new Dictionary<IntVector2, ManagedShipQuad>();
        /// <summary>
        /// Being a HashSet, it makes a part that changes several times between refreshes get
        /// processed once.
        /// </summary>
        private readonly HashSet<Part> _updatedParts = new HashSet<Part>();

        public ExternalWallsManager(Ship ship) : base(ship)
        {
            ship.Parts.PartAdded += OnPartAdded;
            ship.Parts.PartRemoved += OnPartRemoved;
        }

        #region Events
        /// <summary>
        /// Updates are deferred to this point. The event handlers only record parts, and the queue
        /// is cleared after the loop because editing a HashSet during foreach would throw.
        /// </summary>
        void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
        {
            foreach (var part in _updatedParts)
            {
                UpdateCells(part);
            }
            _updatedParts.Clear();
        }
        private void OnPartAdded(Part part)
        {
            if (part.IsUnderConstruction) return;
            _updatedParts.Add(part);
            Ship.Renderer.RegisterGeometryRefresh(this);
            part.HealthChanged += OnPartHealthChanged;
        }
        private void OnPartRemoved(Part part)
        {
            if (part.IsUnderConstruction) return;
            // A removed part is still queued so that the cells it covered and their neighbours are
            // recalculated without it.
            _updatedParts.Add(part);
            Ship.Renderer.RegisterGeometryRefresh(this);
            part.HealthChanged -= OnPartHealthChanged;
        }
        private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
        {
            _updatedParts.Add(part);
            Ship.Renderer.RegisterGeometryRefresh(this);
        }
        #endregion

        private void UpdateCells(Part part)
        {
            foreach (var cell in part.GetCells(PartRectType.Physical))
            {
                UpdateCell(cell);
            }
            // Neighbours are recalculated as well, because a cell's wall state depends on the
            // adjacent cell (see ShouldNotHaveWall).
            foreach (var cell in part.GetAdjacentCells(PartRectType.Physical, AdjacencyFlags.All))
            {
                UpdateCell(cell);
            }
        }

        private void UpdateCell(IntVector2 cell)
        {
            var sitCode = CalculateSitCode(cell);
            UpdateCell(cell, sitCode);
        }

        /// <summary>
        /// Returns true when either side lacks a wall in the checked direction. A virtual internal
        /// cell counts as having every wall, and an empty cell or one under construction counts as
        /// having none. The checked flag is rotated by 2 steps before it is matched against the
        /// neighbour's walls, so bit 0 is compared with bit 4.
        /// </summary>
        private bool ShouldNotHaveWall(AdjacencyFlags ourWalls, IntVector2 ourCell, IntVector2 theirCell, AdjacencyFlags ourWallToCheck)
        {
            ourWalls &= ourWallToCheck;

            AdjacencyFlags theirWalls;
            if (Ship.Parts.HasVirtualInternalCell(ourCell, theirCell))
                theirWalls = AdjacencyFlags.All;
            else
            {
                var theirExternals = Ship.Parts[theirCell];
                if (theirExternals == null || theirExternals.IsUnderConstruction)
                    theirWalls = AdjacencyFlags.None;
                else
                {
                    theirWalls = theirExternals.Rules.GetExternalWalls(theirCell, theirExternals.Location, theirExternals.Rotation, theirExternals.FlipX);
                }
            }
            theirWalls &= ourWallToCheck.RotateFlip(2, false);
            var shouldntHaveWall = ourWalls == AdjacencyFlags.None || theirWalls == AdjacencyFlags.None;
            return shouldntHaveWall;
        }

        private void SumPartHealth(IntVector2 partCell, ref Refresh r)
        {
            var part = Ship.Parts[partCell];
            if (part != null && !part.IsUnderConstruction)
            {
                // Float division turns health into a fraction of the maximum. For example, 30 of
                // 60 adds 0.5, while integer division would add 0.
                r.totalNormalizedHealth += (float)part.Health / (float)part.Rules.MaxHealth;
                r.cellCount++;
            }
        }
    }
}
