namespace Garvetix.Ships.Crew
{
    /// <summary>
    /// A step of crew travel from one cell to a neighbouring cell. The four real directions are
    /// also indices (0 to 3) into the per-direction cost grids of the path manager.
    /// </summary>
    internal enum TravelDirection
    {
        Up,
        Left,
        Right,
        Down,
        /// <summary>No step: the crew stays in its cell.</summary>
        None,
    }
}
