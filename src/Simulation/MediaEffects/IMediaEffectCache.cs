namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// A parent node that keeps finished <see cref="MultiMediaEffectNode"/>s for reuse, so that
/// effects played often do not build their nodes again. <see cref="MultiMediaEffectNode.Alloc"/>
/// takes nodes from it and a node that finished playing goes back to it.
/// </summary>
internal interface IMediaEffectCache
{
    /// <summary>
    /// A node for the rules, attached under the cache: a recycled one when there is one, else a new
    /// one.
    /// </summary>
    MultiMediaEffectNode Alloc(MultiMediaEffectRules rules);

    /// <summary>
    /// Takes back a node that finished playing, for a later <see cref="Alloc"/> with the same rules.
    /// </summary>
    void Recycle(MultiMediaEffectNode node);
}
