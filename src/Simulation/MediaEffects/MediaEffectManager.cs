using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Plays continuous media effects on one owner (a ship, a crew member) for sources such as crew
/// jobs: one effect for each target, source and rules, which runs until its caller ends the node
/// it was given.
/// </summary>
internal class MediaEffectManager
{
    private readonly SceneNode _owner;

    /// <summary>
    /// Single effects are played through nodes, which play a set of effects; each effect gets one
    /// set of its own, made once.
    /// </summary>
    private readonly Dictionary<MediaEffectRules, MultiMediaEffectRules> _singleEffectRules = [];

    private readonly Dictionary<(object Target, object Source, MediaEffectRules Rules), MultiMediaEffectNode> _effects = [];

    public MediaEffectManager(SceneNode owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Starts the effect on the target, or returns the node that already plays it there for the
    /// same source. A target that is a node carries the effect; one that is an effect anchor has
    /// it follow it; any other target plays it on the owner.
    /// </summary>
    /// <param name="locOffset">Where the effect sits relative to its target; null for its origin.</param>
    /// <param name="alwaysDraw">Shows the effect even under a closed roof.</param>
    public MultiMediaEffectNode AddEffect(object target, object source, MediaEffectRules rules, Vector2? locOffset = null, bool alwaysDraw = false)
    {
        if (target is null)
            throw new ArgumentNullException(nameof(target));
        if (source is null)
            throw new ArgumentNullException(nameof(source));
        if (rules is null)
            throw new ArgumentNullException(nameof(rules));

        var key = (target, source, rules);
        // An effect that was ended since is started anew.
        if (_effects.TryGetValue(key, out var playing) && playing.IsPlayingContinuously)
            return playing;

        if (!_singleEffectRules.TryGetValue(rules, out var multiRules))
            _singleEffectRules.Add(rules, multiRules = new MultiMediaEffectRules { Effects = [rules] });

        var offset = locOffset ?? Vector2.Zero;
        var node = MultiMediaEffectNode.Alloc(multiRules, target as SceneNode ?? _owner, offset);
        if (target is IEffectAnchor anchor)
        {
            node.SetAnchor(anchor, offset);
            node.Parameters.RoofOpacity = alwaysDraw ? 0 : anchor.RoofOpacity ?? 0;
        }
        node.PlayContinuous();
        _effects[key] = node;
        return node;
    }
}
