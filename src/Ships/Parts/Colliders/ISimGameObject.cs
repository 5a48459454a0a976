using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Colliders;

/// <summary>
/// A game object that owns a physics body or fixture, found through the body's UserData; arc
/// shields ask it where it is to work out the arc it blocks.
/// </summary>
internal interface ISimGameObject
{
    /// <summary>
    /// Its location in the coordinates of the ship it belongs to.
    /// </summary>
    Vector2 LocalLocation { get; }
}
