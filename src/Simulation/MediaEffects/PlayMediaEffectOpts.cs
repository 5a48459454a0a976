using Halfling.Geometry;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// How a media effect is played on an object of the simulation: how strongly, and where on the
/// object's body.
/// </summary>
internal struct PlayMediaEffectOpts
{
    /// <summary>
    /// The effect's intensity (MediaEffectParams.Intensity).
    /// </summary>
    public float Intensity;

    /// <summary>
    /// Where on the body the effect plays, in the body's own coordinates, and its rotation there;
    /// null plays it at the body's origin.
    /// </summary>
    public (Vector2 Location, float Rotation)? BodyType;
}
