/*
 * Widget base that turns a press and release over the widget into a call to OnClicked. It builds
 * on the mouse state that the base Input updates.
 */
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects;

internal abstract class ClickableSOSWidget<TObj> : SOSWidget<TObj> where TObj : ISelectableSimObject
{
  protected abstract void OnClicked();

  protected ClickableSOSWidget(SelectObjectsState state, SOSWidgetRules rules, TObj obj)
    : base(state, rules, obj)
  {
  }

  public override bool Input(
    float pixelToWorldScale,
    Vector2 worldMouseLoc,
    bool alreadyReacted)
  {
    // The state is captured before base.Input updates it. A click is down before, up after, with
    // the mouse still over the widget, so releasing outside cancels the click.
    bool isMouseDown = this._isMouseDown;
    bool takesMouse = base.Input(pixelToWorldScale, worldMouseLoc, alreadyReacted);
    if (isMouseDown && !this._isMouseDown && this._isMouseOver)
      this.OnClicked();
    return takesMouse;
  }
}
