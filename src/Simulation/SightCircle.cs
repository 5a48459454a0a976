using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Timing;

namespace Garvetix.Simulation;

/// <summary>
/// Represents a circular area on the map used to track which ship sees other ships.
/// </summary>
class SightCircle : IComparable<SightCircle>
{
    /// <summary>
    /// Gets or sets the current <see cref="Halfling.Geometry.Circle"/> area of this <see cref="SightCircle"/>.
    /// </summary>
    public Circle Circle { get; set; }

    /// <summary>
    /// Gets or sets a <see cref="Halfling.Geometry.Circle"/> area representing the region to which this
    /// <see cref="SightCircle"/> was originally added before it was updated to its current location or size.
    /// </summary>
    public Circle PrevCircle { get; set; }

    /// <summary>
    /// Gets the object that created this <see cref="SightCircle"/>.
    /// </summary>
    public object Source { get; }

    /// <summary>
    /// If this <see cref="SightCircle"/> was created by a <see cref="Ship"/>, gets this value as a
    /// <see cref="Ship"/>; otherwise, <c>null</c>.
    /// </summary>
    public Ship Ship => Source as Ship;

    /// <summary>
    /// Gets the game time at which this <see cref="SightCircle"/> first got created.
    /// </summary>
    public Time AppearTime { get; }

    /// <summary>
    /// The alpha value this blip should be rendered at, based on its age.
    /// </summary>
    public float Alpha => Mathx.Min(Mathx.InverseLerp(AppearTime, AppearTime + GameApp.Rules.Simulation.SightCircleFadeDuration, App.Clock.Time), 1 - // Fade in at birth
            Mathx.InverseLerp(DisappearTime, DisappearTime + GameApp.Rules.Simulation.SightCircleFadeDuration, App.Clock.Time)); // Fade out at death

    /// <summary>
    /// Gets a <see cref="Time"/> value representing the game time at which this <see cref="SightCircle"/> either
    /// left the map, or should no longer be visible.
    /// </summary>
    public Time DisappearTime { get; set; } = Time.MaxValue;


    /// <summary>
    /// Initializes a new instance of the <see cref="SightCircle"/> class.
    /// </summary>
    /// <param name="circle">The <see cref="Halfling.Geometry.Circle"/> area of this <see cref="SightCircle"/>. The value 
    /// is also assigned to <see cref="PrevCircle"/>.</param>
    /// <param name="source">The object that created this <see cref="SightCircle"/>.</param>
    /// <param name="appearTime">A <see cref="Time"/> value which represents the time at which this
    /// circle got created.</param>
    public SightCircle(Circle circle, object source, Time appearTime)
    {
        // The previous circle starts equal to the current one, so a fresh circle has no earlier
        // region to move out of.
        Circle = circle;
        PrevCircle = circle;
        Source = source;
        AppearTime = appearTime;
    }


    /// <summary>
    /// A null other sorts before this circle; otherwise ordering follows the circles alone,
    /// ignoring source and times.
    /// </summary>
    public int CompareTo(SightCircle other)
    {
        if (other == null) return 1;

        // Alpha is the lesser of fade-in and fade-out progress. With a fade duration of 1 s, at
        // 0.5 s after appearing and no disappear time set, fade-in is 0.5 and fade-out is 1, so
        // alpha is 0.5.
        var circle = Circle;
        return circle.CompareTo(other.Circle);
    }
}
