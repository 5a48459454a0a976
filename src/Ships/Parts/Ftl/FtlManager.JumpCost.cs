namespace Garvetix.Ships.Parts.Ftl
{
    partial class FtlManager
    {
        /// <summary>
        /// The mass the drives must carry for each unit of their efficiency: the ship's mass over
        /// the sum of the operational drives' efficiencies. A drive's efficiency falls with its
        /// distance in tiles from the ship's center, so drives far out do less. Kept until the parts
        /// or the drives change.
        /// </summary>
        private float CalculateJumpCostFactor()
        {
            float efficiency = 0;
            foreach (var drive in _ftlDrives)
                efficiency += drive.Rules.GetJumpEfficiency(drive.ShipLocation.DistanceTo(Ship.Parts.LocalCenter));

            // Without a working drive nothing divides the mass; callers check for drives first.
            return efficiency > 0 ? Ship.Parts.Mass / efficiency : Ship.Parts.Mass;
        }
    }
}
