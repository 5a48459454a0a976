// Stands in for the missing Halfling engine: drag and drop between widgets (Halfling.Gui.Components.DragAndDrop).
// There is no pointer: a drag is begun on a source (BeginDrag) and dropped on a target (DropOn), which checks its
// DropCondition and raises ReceivedDrop.
using Halfling.Audio;
using Halfling.Graphics;

namespace Halfling.Gui.Components.DragAndDrop;

[Flags]
public enum DragAndDropState
{
	None = 0,
	/// <summary>The target's own widget is being dragged.</summary>
	Source = 1,
	/// <summary>A drag is under way that this target would accept.</summary>
	TargetDropReady = 2,
	/// <summary>A drag is under way that this target would refuse.</summary>
	TargetDropRefused = 4,
}

public class DragAndDropEventArgs : EventArgs
{
	public DragAndDropEventArgs(Widget? source, object? data)
	{
		Source = source;
		Data = data;
	}

	public Widget? Source { get; }
	public object? Data { get; }
}

/// <summary>Makes its widget draggable, carrying Data.</summary>
public class WidgetDragAndDropSource : WidgetComponent
{
	public WidgetDragAndDropSource(object? data)
	{
		Data = data;
	}

	public object? Data { get; set; }
	public Color ColorScaleWhileDragging { get; set; } = Color.White;
	public Widget? DragWidget { get; set; }

	/// <summary>The source being dragged now, if any.</summary>
	public static WidgetDragAndDropSource? Current { get; private set; }

	public bool IsDragging => ReferenceEquals(Current, this);

	public void BeginDrag()
	{
		Current = this;
	}

	public void CancelDrag()
	{
		if (IsDragging)
			Current = null;
	}

	/// <summary>Drops on the target; true if it took the drop. The drag ends either way.</summary>
	public bool DropOn(WidgetDragAndDropTarget target)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		Current = null;
		return target.ReceiveDrop(Widget, Data);
	}
}

/// <summary>Lets its widget receive drops that pass DropCondition.</summary>
public class WidgetDragAndDropTarget : WidgetComponent
{
	public WidgetDragAndDropTarget(Func<Widget?, object?, bool>? dropCondition)
	{
		DropCondition = dropCondition;
	}

	public Func<Widget?, object?, bool>? DropCondition { get; set; }
	public ISoundEffect? DropSound { get; set; }

	public event EventHandler<DragAndDropEventArgs>? ReceivedDrop;

	public bool Accepts(Widget? source, object? data) => DropCondition?.Invoke(source, data) ?? true;

	/// <summary>The state shown for the drag under way.</summary>
	public DragAndDropState State
	{
		get
		{
			var current = WidgetDragAndDropSource.Current;
			if (current == null)
				return DragAndDropState.None;
			if (Widget != null && ReferenceEquals(current.Widget, Widget))
				return DragAndDropState.Source;
			return Accepts(current.Widget, current.Data) ? DragAndDropState.TargetDropReady : DragAndDropState.TargetDropRefused;
		}
	}

	public bool ReceiveDrop(Widget? source, object? data)
	{
		if (!SelfActive || !Accepts(source, data))
			return false;
		ReceivedDrop?.Invoke(Widget ?? (object)this, new DragAndDropEventArgs(source, data));
		return true;
	}
}
