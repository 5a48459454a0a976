using Garvetix.Ships;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

/// <summary>
/// Draws all ships at specific rendering stages, allowing to visually insert objects between ships,
/// and visually interleave graphics across ships.
/// </summary>
class ShipStageRenderer : SimComponent
{
    private readonly ShipRenderStage _stage;
    private readonly List<ShipRenderer> _toRender = new();


    /// <summary>
    /// The bucket is derived from the stage once here; an unknown stage throws before the component
    /// is added to the simulation.
    /// </summary>
    public ShipStageRenderer(SimRoot sim, ShipRenderStage stage)
        : base(sim)
    {
        _stage = stage;
        RenderBucket = GetRenderBucket(stage);
        RenderLayer = 1;

        // This component isn't added automatically to the Sim.
        sim.Components.Add(this);
    }


    /// <summary>
    /// Queues the specified <see cref="ShipRenderer"/> for rendering
    /// at this render stage.
    /// </summary>
    /// <param name="sr">The renderer to queue. Must not be null.</param>
    /// <exception cref="ArgumentNullException"><c>sr</c> is null.</exception>
    public void QueueRender(ShipRenderer sr)
    {
        if (sr == null)
            throw new ArgumentNullException(nameof(sr));

        // Queued renderers are kept only until the next draw of this stage, so a renderer must be
        // queued again every frame to stay visible.
        _toRender.Add(sr);
    }


    protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
    {
        // With no game at all, ships are drawn in editing mode; otherwise editing means an open
        // toolbox whose build toolbox is either inactive or editing blueprints.
        bool editingShip = Game == null ||
            Game.Gui.ShipGui.HasOpenToolbox && (!Game.Gui.ShipGui.BuildToolbox.SelfActive || Game.Gui.ShipGui.BuildToolbox.IsEditingBlueprints);
        for (int i = 0; i < _toRender.Count; i++)
            _toRender[i].DrawStage(_stage, editingShip);

        // Clearing after drawing keeps each queue to a single frame and stops renderers from
        // piling up across frames.
        _toRender.Clear();
    }


    /// <summary>
    /// Maps a <see cref="ShipRenderStage"/> to a <see cref="RenderBucket"/> value.
    /// </summary>
    /// <param name="stage">The stage to map. Must be an existing value of <see cref="ShipRenderStage"/>.</param>
    /// <returns>The <see cref="RenderBucket"/> value used for the specified stage.</returns>
    private static int GetRenderBucket(ShipRenderStage stage)
    {
        // Buckets are ordered Lowest < Low < Crew < High < Highest (-1002, 10, 11, 1150, 3180);
        // other scene parts can be drawn between stages by choosing a bucket in one of those gaps.
        switch (stage)
        {
            case ShipRenderStage.Lowest: return -1002;
            case ShipRenderStage.Low: return 10;
            case ShipRenderStage.Crew: return 11;
            case ShipRenderStage.High: return 1150;
            case ShipRenderStage.Highest: return 3180;
            default: throw new NotSupportedException($"Unknown {nameof(ShipRenderStage)} '{stage}'.");
        }
    }
}
