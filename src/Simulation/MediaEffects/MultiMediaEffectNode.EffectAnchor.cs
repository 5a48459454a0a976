using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects;

internal partial class MultiMediaEffectNode
{
    private partial class EffectAnchor
    {
        /// <summary>
        /// Follows the anchor: the node moves with the anchor's velocity at the node, turns to the
        /// anchor's rotation plus the offset, and takes the anchor's intensity dampening, intensity
        /// factor and color. The node is changed after the update, from the sim's queue. An anchor
        /// that is gone or left the scene leaves the node where it is.
        /// </summary>
        protected override void Update(SceneRoot root)
        {
            if (_anchor is null || !_anchor.TryGetTarget(out var anchor) || !anchor.ExistsInScene(root))
            {
                return;
            }

            Vector2 velocity = anchor.GetLinearVelocityFromWorldPoint(_node.WorldLocation);
            _node.Parameters.WorldVelocity = velocity;
            _node.Parameters.FrameOfReference = velocity;

            _newLoc = _node.Location + velocity * root.Clock.DeltaTime;
            _newRot = anchor.GetWorldRotation(_rotOffset);
            _newIntensity = _baseIntensity * anchor.IntensityDampenFactor * (_intensityFactor?.Invoke(anchor) ?? 1f);
            _newColor = _color?.Invoke(anchor) ?? _node.Parameters.Color;

            if (root is SimRoot sim)
            {
                sim.EnqueueNonDeterministic(_updateNodeAction);
            }
            else
            {
                UpdateNode();
            }
        }
    }
}
