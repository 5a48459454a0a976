using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Something a <see cref="MultiMediaEffectNode"/> can be anchored to (a part component, a door),
/// so the effect follows it and takes its rotation, velocity, roof and dampening.
/// </summary>
internal interface IEffectAnchor
{
    /// <summary>
    /// The opacity of the roof over the anchor, or null when no roof covers it; effects under a
    /// roof fade with it.
    /// </summary>
    float? RoofOpacity { get; }

    /// <summary>
    /// Factor on the intensity of effects anchored here (1 leaves them as they are).
    /// </summary>
    float IntensityDampenFactor { get; }

    /// <summary>
    /// Whether the anchor is still in the given scene; an effect whose anchor left it stops
    /// following it.
    /// </summary>
    bool ExistsInScene(SceneRoot root);

    /// <summary>
    /// The anchor's world rotation with the offset added in the anchor's own frame.
    /// </summary>
    Direction GetWorldRotation(Angle rotOffset);

    /// <summary>
    /// The world velocity of the anchor's body at a world point.
    /// </summary>
    Vector2 GetLinearVelocityFromWorldPoint(Vector2 worldPoint);
}
