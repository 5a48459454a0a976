// Stands in for the missing Halfling engine: text providers (Halfling.Gui.Components.Text), the source of the
// text a label, button or tooltip shows, and the scroll bar show modes of text and scroll boxes.
using Halfling.Events;

namespace Halfling.Gui.Components.Text;

public interface ITextProvider
{
	string Text { get; }
	event EventHandler<ValueChangedEventArgs<string>>? TextChanged;
}

/// <summary>A text provider holding a string; setting Text raises TextChanged when the text differs.</summary>
public class SimpleTextProvider : ITextProvider
{
	readonly object? _sender;
	string _text;

	public SimpleTextProvider(string text) : this(text, null) { }

	public SimpleTextProvider(string text, object? sender)
	{
		_text = text ?? "";
		_sender = sender;
	}

	public string Text
	{
		get => _text;
		set
		{
			value ??= "";
			if (value == _text)
				return;
			var old = _text;
			_text = value;
			TextChanged?.Invoke(_sender ?? this, new ValueChangedEventArgs<string>(old, value));
		}
	}

	public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

	public override string ToString() => _text;
}

/// <summary>When a scroll bar is shown. Several names mean the same rule.</summary>
public enum ScrollBarShowMode
{
	Never,
	Hidden = Never,
	FullySupressed = Never,
	Always,
	Auto,
	WhenIncomplete = Auto,
	WhenNeeded = Auto,
	WhenCanScroll = Auto,
	Necessary = Auto,
	SizeBased = Auto,
	ShowOnScroll,
}
