/*
 * Plays a group of media effects as one unit on a scene node. The constructor creates one effect
 * per rule entry, all sharing the node's Parameters, and Alloc takes a node from a parent cache or
 * builds one. PlayOneShot and PlayContinuous start effects and list them as playing. Each effect's
 * Finished event queues its removal; once none are playing, the node resets, goes back to its
 * cache or leaves its parent, then raises its own Finished. A nested anchor component can make the
 * node follow another object's location, rotation, colour and intensity.
 */
using System.Collections.Generic;
using System.Text;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// A node that plays multiple MediaEffects, controlled simultaneously by the node.
/// </summary>
internal partial class MultiMediaEffectNode : SceneNode
{
    /// <summary>
    /// Every effect the rules define, built once and reused each time the node plays.
    /// </summary>
    private readonly List<MediaEffect> _allEffects     = [];
    /// <summary>
    /// Effects started and not yet finished; when this empties, the node resets and is recycled or
    /// detached.
    /// </summary>
    private readonly List<MediaEffect> _playingEffects = [];

    /// <summary>
    /// Set only when Alloc takes the node from a cache; while null, the node disposes its effects
    /// itself and detaches from its parent when done.
    /// </summary>
    private IMediaEffectCache? _cache;
    private EffectAnchor?      _anchor;

    private MultiMediaEffectNode(MultiMediaEffectRules rules)
        : base("unnamed node")
    {
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));

        var effectFinishedHandler = new EventHandler<EventArgs>(OnEffectFinished);

        for (var i = 0; i < rules.Effects.Length; i++)
        {
            // Every effect gets this node and the same Parameters object, so changes to Parameters
            // reach them all.
            var effect = rules.Effects[i].CreateEffect(this, Parameters);
            effect.Finished += effectFinishedHandler;
            _allEffects.Add(effect);
        }

        // A node deactivated while playing continuously ends its effects at once.
        Deactivated += OnDeactivated;
    }

    public MultiMediaEffectRules Rules { get; }
    public SimRoot?              Sim   => Root as SimRoot;

    public MediaEffectParams Parameters { get; } = new();

    // Playing a continuous effect means it won't be recycled until you manually end it.
    public bool IsPlayingContinuously { get; private set; }

    /// <summary>
    /// What the effect was played on, as given to <see cref="SimRoot.PlayContinuousMediaEffect"/>;
    /// null when it was played otherwise, and again once the node is recycled.
    /// </summary>
    public object? Target { get; set; }

    public static MultiMediaEffectNode Alloc(
        MultiMediaEffectRules rules, SceneNode parent, Vector2 loc, Direction rot = new(), float scale = 1f,
        bool disableCaching = false)
    {
        if (rules is null)
        {
            throw new ArgumentNullException(nameof(rules));
        }

        if (parent is null)
        {
            throw new ArgumentNullException(nameof(parent));
        }

        MultiMediaEffectNode instance;

        // A cached node remembers its cache so it can be recycled into it later; otherwise a new
        // node is built and attached to parent. Location, rotation and scale are set on both
        // paths.
        if (!disableCaching && parent is IMediaEffectCache cache)
        {
            instance = cache.Alloc(rules);
            instance._cache = cache;
        }
        else
        {
            instance = new MultiMediaEffectNode(rules);
            instance.Parent = parent;
        }

        instance.Location = loc;
        instance.Rotation = rot;
        instance.UniformScale = scale;

        return instance;
    }

    public bool PlayOneShot()
    {
        for (var i = 0; i < _allEffects.Count; i++)
        {
            var effect = _allEffects[i];
            // Only effects that report starting are listed: with three effects of which one
            // starts, one is listed and the method returns true.
            if (effect.PlayOneShot())
            {
                _playingEffects.Add(effect);
            }
            else
            {
                // A cached node keeps its effects for its next use, so only an uncached node
                // disposes those that did not start.
                if (_cache is null)
                {
                    (effect as IDisposable)?.Dispose();
                }
            }
        }

        // If it turned out that none of the effects actually played, recycle it now.
        if (_playingEffects.Count == 0)
        {
            // Reset runs first, so the node leaves with default parameters and no anchor or
            // subscribers.
            Reset();

            if (_cache is null)
            {
                Parent = null;
            }
            else
            {
                _cache.Recycle(this);
            }
            return false;
        }
        else
        {
            return true;
        }
    }

    public void PlayContinuous(bool immediate = false)
    {
        // Every effect counts as playing, whatever it shows; with no effects,
        // IsPlayingContinuously stays false.
        _playingEffects.AddRange(_allEffects);
        for (var i = 0; i < _allEffects.Count; i++)
        {
            var effect = _allEffects[i];
            effect.PlayContinuous(immediate);
        }

        IsPlayingContinuously = _playingEffects.Count > 0;
    }

    public void EndContinuous(bool immediate = false)
    {
        if (!IsPlayingContinuously)
        {
            return;
        }

        for (var i = 0; i < _playingEffects.Count; i++)
        {
            // If ending an effect drops entries from the list, i steps back by that many, so the
            // entry that moved into slot i is not skipped. With 3 entries and one removed while
            // ending index 0, i becomes -1 and the loop resumes at 0.
            var previousCount = _playingEffects.Count;

            _playingEffects[i].EndContinuous(immediate);

            // Some effects might finish immediately once they're "ended", if mid-delay.
            var newCount = _playingEffects.Count;
            i -= previousCount - newCount;
        }

        IsPlayingContinuously = false;
    }

    public void SetAnchor(
        IEffectAnchor anchor, Vector2 locOffset = default, Angle rotOffset = default,
        Func<IEffectAnchor, float>? intensityFactor = null, Func<IEffectAnchor, Color>? color = null,
        bool setLoc = true, bool setRot = true)
    {
        if (anchor is null)
        {
            throw new ArgumentNullException(nameof(anchor));
        }

        // The anchor component is created once and kept across Resets.
        _anchor ??= new EffectAnchor(this);
        _anchor.Reset(anchor, locOffset, rotOffset, intensityFactor, color, setLoc, setRot);
        _anchor.Node = this;
    }

    public void Reset()
    {
        // Detaches and clears the anchor only if it is in use, so a later SetAnchor can attach it
        // again.
        if (_anchor?.Node != null)
        {
            _anchor.Node = null;
            _anchor.Clear();
        }

        // ResetToDefault also drops IntensityChanged handlers, the anchor's included.
        Parameters.ResetToDefault();
        IsPlayingContinuously = false;
        Target = null;
        // Clearing Finished stops this use's subscribers from hearing about a later use of the
        // same node.
        Finished = null;
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (IsPlayingContinuously)
        {
            EndContinuous(true);
        }
    }

    private void OnEffectFinished(object? sender, EventArgs e)
    {
        var effect = (MediaEffect) sender!;

        // Don't recycle immediately, as the effect could still be updating this frame.
        effect.Sim.EnqueueNonDeterministic(new Action(() =>
        {
            // Removal happens only when the queued action runs; until then the effect stays
            // listed.
            _playingEffects.Remove(effect);

            if (_cache is null)
            {
                (effect as IDisposable)?.Dispose();
            }

            if (_playingEffects.Count == 0)
            {
                var finished = Finished;
                Reset();
                if (_cache is null)
                {
                    if (IsActive)
                    {
                        Parent = null;
                    }
                }
                else
                {
                    _cache.Recycle(this);
                }

                // Raised after Reset, using the handlers captured before Reset cleared Finished.
                finished?.Invoke(this, EventArgs.Empty);
            }
        }), false);
    }

    public override string ToString()
    {
        // Gives "*" followed by one line per playing effect.
        var sb = new StringBuilder("*");
        for (var i = 0; i < _playingEffects.Count; i++)
        {
            sb.Append('\n').Append(_playingEffects[i]?.ToString());
        }

        return sb.ToString();
    }

    public event EventHandler<EventArgs>? Finished;

    private partial class EffectAnchor : SceneComponent
    {
        private readonly MultiMediaEffectNode _node;
        private readonly Action               _updateNodeAction;

        /// <summary>
        /// Held weakly, so the node does not keep the anchored object alive.
        /// </summary>
        private WeakReference<IEffectAnchor>?     _anchor;
        private Func<IEffectAnchor, float>? _intensityFactor;
        private Func<IEffectAnchor, Color>? _color;

        private Vector2 _locOffset;
        private Angle   _rotOffset;

        private bool _setLoc;
        private bool _setRot;

        /// <summary>
        /// Intensity last set from outside this component, kept apart from the value UpdateNode
        /// writes.
        /// </summary>
        private float _baseIntensity;

        private Vector2         _newLoc;
        private Direction _newRot;
        private float           _newIntensity;
        private Color           _newColor;

        private bool _isUpdatingIntensity;

        public EffectAnchor(MultiMediaEffectNode node)
        {
            if (node is null)
            {
                throw new ArgumentNullException(nameof(node));
            }

            _node            = node;
            _updateNodeAction = UpdateNode;
            UpdateBucket     = 7;
        }

        public void Reset(
            IEffectAnchor anchor, Vector2 locOffset = default, Angle rotOffset = default,
            Func<IEffectAnchor, float>? intensityFactor = null,
            Func<IEffectAnchor, Color>? color = null, bool setLoc = true, bool setRot = true)
        {
            if (anchor is null)
            {
                throw new ArgumentNullException(nameof(anchor));
            }

            _anchor          = new WeakReference<IEffectAnchor>(anchor);
            _intensityFactor = intensityFactor;
            _color           = color;
            _locOffset       = locOffset;
            _rotOffset       = rotOffset;
            _setLoc          = setLoc;
            _setRot          = setRot;
        }

        public void Clear()
        {
            _anchor?.SetTarget(null);
            _anchor          = null;
            _intensityFactor = null;
            _color           = null;
        }

        protected override void OnComponentAttached(SceneNode node)
        {
            _baseIntensity = _node.Parameters.Intensity;
            // Records outside changes to Intensity as the new base. Parameters.ResetToDefault
            // drops this handler, and it is added again on the next attach.
            _node.Parameters.IntensityChanged += (_, _) =>
            {
                if (!_isUpdatingIntensity)
                {
                    _baseIntensity = _node.Parameters.Intensity;
                }
            };
            Update(RootNode);
        }

        /// <summary>
        /// Applies the staged values to the node: location and rotation only when enabled, colour
        /// and intensity always. _updateNodeAction holds this method as one delegate created in the
        /// constructor.
        /// </summary>
        private void UpdateNode()
        {
            if (_setLoc)
            {
                _node.Location = _newLoc;
            }

            if (_setRot)
            {
                _node.Rotation = _newRot;
            }

            _node.Parameters.Color = _newColor;

            // The flag makes the IntensityChanged handler ignore this write, so the anchored value
            // never becomes the base intensity.
            _isUpdatingIntensity = true;
            _node.Parameters.Intensity = _newIntensity;
            _isUpdatingIntensity = false;
        }
    }
}
