namespace Garvetix.Game.Gui;

/// <summary>
/// A tool the player works with in the game view, such as a command or a build tool. The GameGui
/// keeps one selected at a time, maps it to the widget that toggles it, routes input and drawing to
/// it, and reads what it allows of the camera, the selection and the other parts of the HUD.
/// </summary>
internal interface ISelectionState
{
    bool ClearOnEscape { get; }

    bool ClearOnRightClick { get; }

    bool DisableMiniviewClickToFocus { get; }

    bool DisablePanUsingKeys { get; }

    bool DisablePanUsingMouse { get; }

    bool DisableRotateUsingKeys { get; }

    bool DisableCameraZoom { get; }

    bool DisableSplitShipSelection { get; }

    bool DisableSelectionOverlays { get; }

    bool DisableMinimapClicking { get; }

    bool AllowShipSelectionHotkeys { get; }

    bool AllowPartSelectionHotkeys { get; }

    bool AllowStandardMiniviewInteraction { get; }

    IndicatorInteractionsMode AllowIndicatorInteractions { get; }

    /// <summary>
    /// While true the state counts as not selected, though its widget stays selected.
    /// </summary>
    bool IsTempDisabled { get; }

    void OnSelected();

    void OnDeselected();

    /// <summary>
    /// Steps back from a partly done action. Returns false when there was nothing to step back
    /// from, so the caller clears the selection instead.
    /// </summary>
    bool TryReset();

    void DrawUnderlay();

    void DrawOverlay();

    void DrawGuiOverlay();

    void DrawMiniviewOverlay();

    void DrawMapUnderlay(float scale);

    void DrawMapOverlay(float scale);

    void Input();

    void InputMiniview();
}
