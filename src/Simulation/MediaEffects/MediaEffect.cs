using Garvetix.Game;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Base class for one effect inside a MultiMediaEffectNode. Finished must fire exactly when the
/// effect is done, so that the node can recycle itself.
/// </summary>
internal abstract class MediaEffect(MediaEffectParams parameters) : SceneComponent
{
    public MediaEffectParams Parameters { get; } = parameters ?? throw new ArgumentNullException(nameof(parameters));
    public SimRoot?          Sim        => RootNode as SimRoot;
    public GameRoot?         Game       => Sim?.Game;

    public event EventHandler<EventArgs>? Finished;

    public abstract bool PlayOneShot(bool suppressDelay = false);
    public abstract void PlayContinuous(bool immediate);
    public abstract void EndContinuous(bool immediate);

    public override string ToString() => GetType().Name;

    /// <summary>
    /// Returns true when playback has been deferred. The caller must then report the effect as
    /// playing and not start it now.
    /// </summary>
    protected bool ConfigureOneShotDelay(Time delay, bool suppressDelay)
    {
        if (!suppressDelay && delay > 0f)
        {
            DelayOneShot(delay);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Replays with suppressDelay set so the delay is not applied twice. If that replay does not
    /// start, Finished is raised so that the node is not left waiting.
    /// </summary>
    private async void DelayOneShot(Time delay)
    {
        await RootNode.Clock.UntilElapsed(delay);
        if (!PlayOneShot(true))
        {
            OnFinished();
        }
    }

    protected virtual void OnFinished() => Finished?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// With checkSight, an effect outside the local player's sight gives 0. Otherwise, with no
    /// table the factor is 1, and with one the distance from the effect (or from the point of its
    /// custom shape nearest the view) to the centre of the view is mapped through the table,
    /// divided by the camera's zoom scale so that it is measured as seen on screen.
    /// </summary>
    protected float GetViewScaledDistanceFactor(FloatLookupTable? distToFactor, bool useCustomShape = false, bool checkSight = false)
    {
        Vector2 viewCenter = Sim.Camera.WorldLocation;
        Vector2 effectLoc = useCustomShape && Parameters.CustomShape is { } shape
            ? shape.FindClosestPoint(viewCenter)
            : Node.WorldLocation;
        if (checkSight && !Sim.Ships.LocalPlayerSightCirclesContains(effectLoc, false))
        {
            return 0f;
        }
        if (distToFactor is null)
        {
            return 1f;
        }
        return distToFactor.Lookup(effectLoc.DistanceTo(viewCenter) / Sim.Camera.UniformScale);
    }

    /// <summary>
    /// With no table the factor is 1. Otherwise the camera's zoom scale is mapped through the
    /// table.
    /// </summary>
    protected float GetZoomFactor(FloatLookupTable? distToFactor)
    {
        if (distToFactor is null)
        {
            return 1f;
        }
        else
        {
            var cameraDist = Sim.Camera.UniformScale;
            return distToFactor.Lookup(cameraDist);
        }
    }
}
