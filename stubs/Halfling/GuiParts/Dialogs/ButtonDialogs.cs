// Stands in for the missing Halfling engine: the message dialogs (Halfling.Gui.Dialogs): a message with zero to
// three buttons. Show pushes one on the Director and returns a task that completes, after the dialog pops itself,
// with the button pressed (pressing = the button's Clicked, as from Button.PerformClick). Each new dialog copies
// the look of its type's Default template, which the game's widget rules fill from data.
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>The base of the message dialogs: an outer box with the message label and a row of buttons.</summary>
[ReflectiveSerialization(Explicit = true)]
public abstract class MessageDialogBase : DialogBase
{
	protected MessageDialogBase(string message, MessageDialogBase? template)
	{
		OuterBox = new LayoutBox((LayoutBox?)null)
		{
			AnchorRect = AnchorPresets.Center,
			Left = -220,
			Top = -90,
			Right = 220,
			Bottom = 90,
		};
		OuterBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		MessageLabel = new Label();
		OuterBox.AddChild(MessageLabel);
		RootWidget.AddChild(OuterBox);
		if (template != null)
		{
			RootWidget.CopySettingsFrom(template.RootWidget);
			OuterBox.CopySettingsFrom(template.OuterBox);
			MessageLabel.CopySettingsFrom(template.MessageLabel);
		}
		MessageLabel.Text = message ?? "";
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public LayoutBox OuterBox { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public Label MessageLabel { get; }

	/// <summary>The message shown.</summary>
	public string Message
	{
		get => MessageLabel.Text;
		set => MessageLabel.Text = value ?? "";
	}

	/// <summary>Adds a row of buttons docked at the bottom of the outer box.</summary>
	protected LayoutBox AddButtonRow(params Button[] buttons)
	{
		var row = new LayoutBox((LayoutBox?)null) { DockMode = DockMode.Bottom, Height = 40 };
		row.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
		foreach (var b in buttons)
			row.AddChild(b);
		OuterBox.DockedChildren.Add(row);
		return row;
	}

	/// <summary>Makes a button copying the template's look, with the given text when one is given.</summary>
	protected static Button MakeButton(Button? template, string? text)
	{
		var b = new Button((Button?)null);
		if (template != null)
		{
			b.CopySettingsFrom(template);
			b.TextProvider = template.TextProvider;
			b.Hotkey = template.Hotkey;
		}
		if (text != null)
			b.Text = text;
		return b;
	}
}

/// <summary>A message with no button: shown while something runs; the game pops it.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ZeroButtonDialog : MessageDialogBase
{
	static ZeroButtonDialog? s_default;
	public static ZeroButtonDialog Default => s_default ??= new ZeroButtonDialog("", null);

	public ZeroButtonDialog(string message) : this(message, Default) { }

	protected ZeroButtonDialog(string message, ZeroButtonDialog? template) : base(message, template) { }
}

/// <summary>A message with one button.</summary>
[ReflectiveSerialization(Explicit = true)]
public class OneButtonDialog : MessageDialogBase
{
	static OneButtonDialog? s_default;
	public static OneButtonDialog Default => s_default ??= new OneButtonDialog("", null, null);

	readonly DialogAnswer<bool> _answer = new();

	public OneButtonDialog(string message) : this(message, null, Default) { }

	public OneButtonDialog(string message, string? buttonText) : this(message, buttonText, Default) { }

	protected OneButtonDialog(string message, string? buttonText, OneButtonDialog? template) : base(message, template)
	{
		Button = MakeButton(template?.Button, buttonText ?? (template == null ? "OK" : null));
		Button.Clicked += OnButtonClicked;
		AddButtonRow(Button);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public Button Button { get; }

	/// <summary>Raised when the button is pressed, before the dialog pops.</summary>
	public event EventHandler<EventArgs>? ButtonClicked;

	/// <summary>Completes when the button is pressed.</summary>
	public Task Answered => _answer.Task;

	void OnButtonClicked(object? sender, EventArgs e)
	{
		ButtonClicked?.Invoke(this, e);
		OnAnswered();
		_answer.Answer(this, true);
	}

	/// <summary>Runs when the button is pressed, before the dialog pops.</summary>
	protected virtual void OnAnswered() { }

	public static Task Show(string message, string? buttonText = null)
	{
		var dialog = new OneButtonDialog(message, buttonText);
		Open(dialog);
		return dialog.Answered;
	}
}

/// <summary>A message with two buttons: the first confirms, the second cancels.</summary>
[ReflectiveSerialization(Explicit = true)]
public class TwoButtonDialog : MessageDialogBase
{
	/// <summary>The button pressed; several names mean the same button.</summary>
	public enum DialogResponse
	{
		None = 0,
		Option1 = 1,
		First = Option1,
		Button1 = Option1,
		ButtonOne = Option1,
		Yes = Option1,
		YesButton = Option1,
		OK = Option1,
		Ok = Option1,
		OKAY = Option1,
		Confirmed = Option1,
		Positive = Option1,
		Action1 = Option1,
		Option2 = 2,
		Second = Option2,
		Secondary = Option2,
		Button2 = Option2,
		ButtonTwo = Option2,
		No = Option2,
		NoButton = Option2,
		Cancel = Option2,
		Canceled = Option2,
		Negative = Option2,
		Action2 = Option2,
	}

	static TwoButtonDialog? s_default;
	public static TwoButtonDialog Default => s_default ??= new TwoButtonDialog("", null, null, null);

	readonly DialogAnswer<DialogResponse> _answer = new();

	public TwoButtonDialog(string message, string? option1Text = null, string? option2Text = null)
		: this(message, option1Text, option2Text, Default) { }

	protected TwoButtonDialog(string message, string? option1Text, string? option2Text, TwoButtonDialog? template) : base(message, template)
	{
		Option1Button = MakeButton(template?.Option1Button, option1Text ?? (template == null ? "OK" : null));
		Option2Button = MakeButton(template?.Option2Button, option2Text ?? (template == null ? "Cancel" : null));
		Option1Button.Clicked += (_, _) => Respond(DialogResponse.Option1);
		Option2Button.Clicked += (_, _) => Respond(DialogResponse.Option2);
		AddButtonRow(Option1Button, Option2Button);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public Button Option1Button { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public Button Option2Button { get; }

	/// <summary>The button pressed; None until one is.</summary>
	public DialogResponse Response { get; private set; }

	/// <summary>Completes with the button pressed.</summary>
	public Task<DialogResponse> Answered => _answer.Task;

	protected void Respond(DialogResponse response)
	{
		if (_answer.IsAnswered)
			return;
		Response = response;
		OnResponded(response);
		_answer.Answer(this, response);
	}

	/// <summary>Runs when a button is pressed, before the dialog pops.</summary>
	protected virtual void OnResponded(DialogResponse response) { }

	public static Task<DialogResponse> Show(string message, string? action1 = null, string? action2 = null)
	{
		var dialog = new TwoButtonDialog(message, action1, action2);
		Open(dialog);
		return dialog.Answered;
	}
}

/// <summary>A message with three buttons.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ThreeButtonDialog : MessageDialogBase
{
	public enum DialogResponse
	{
		None = 0,
		Option1 = 1,
		Yes = Option1,
		Option2 = 2,
		No = Option2,
		Option3 = 3,
		Cancel = Option3,
	}

	static ThreeButtonDialog? s_default;
	public static ThreeButtonDialog Default => s_default ??= new ThreeButtonDialog("", null, null, null, null);

	readonly DialogAnswer<DialogResponse> _answer = new();

	public ThreeButtonDialog(string message, string? option1Text = null, string? option2Text = null, string? option3Text = null)
		: this(message, option1Text, option2Text, option3Text, Default) { }

	protected ThreeButtonDialog(string message, string? option1Text, string? option2Text, string? option3Text, ThreeButtonDialog? template) : base(message, template)
	{
		Option1Button = MakeButton(template?.Option1Button, option1Text ?? (template == null ? "Yes" : null));
		Option2Button = MakeButton(template?.Option2Button, option2Text ?? (template == null ? "No" : null));
		Option3Button = MakeButton(template?.Option3Button, option3Text ?? (template == null ? "Cancel" : null));
		Option1Button.Clicked += (_, _) => Respond(DialogResponse.Option1);
		Option2Button.Clicked += (_, _) => Respond(DialogResponse.Option2);
		Option3Button.Clicked += (_, _) => Respond(DialogResponse.Option3);
		AddButtonRow(Option1Button, Option2Button, Option3Button);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public Button Option1Button { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public Button Option2Button { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public Button Option3Button { get; }

	public DialogResponse Response { get; private set; }

	public Task<DialogResponse> Answered => _answer.Task;

	void Respond(DialogResponse response)
	{
		if (_answer.IsAnswered)
			return;
		Response = response;
		_answer.Answer(this, response);
	}

	public static Task<DialogResponse> Show(string message, string? option1Text = null, string? option2Text = null, string? option3Text = null)
	{
		var dialog = new ThreeButtonDialog(message, option1Text, option2Text, option3Text);
		Open(dialog);
		return dialog.Answered;
	}
}

/// <summary>An error: the exception's message (and its type) with one button.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ExceptionDialog : OneButtonDialog
{
	static ExceptionDialog? s_default;
	public static new ExceptionDialog Default => s_default ??= new ExceptionDialog("", OneButtonDialog.Default);

	public ExceptionDialog(Exception exception) : this(Describe(exception), Default)
	{
		Exception = exception;
	}

	public ExceptionDialog(string message) : this(message, Default) { }

	protected ExceptionDialog(string message, OneButtonDialog? template) : base(message, null, template) { }

	public Exception? Exception { get; }

	/// <summary>The text shown for an exception: its innermost message, escaped for XML, and its type.</summary>
	public static string Describe(Exception exception)
	{
		if (exception == null)
			throw new ArgumentNullException(nameof(exception));
		var inner = exception.GetBaseException();
		return $"{StringTools.EscapeForXml(inner.Message)}\n({inner.GetType().Name})";
	}

	public static Task Show(Exception exception)
	{
		var dialog = new ExceptionDialog(exception);
		Open(dialog);
		return dialog.Answered;
	}

	public static new Task Show(string message, string? buttonText = null)
	{
		var dialog = new ExceptionDialog(message);
		if (buttonText != null)
			dialog.Button.Text = buttonText;
		Open(dialog);
		return dialog.Answered;
	}
}

/// <summary>A message with one button per option; Show completes with the index of the option chosen.</summary>
public class OptionsDialog : MessageDialogBase
{
	readonly DialogAnswer<int> _answer = new();

	public OptionsDialog(string message, params string[] options) : base(message, ZeroButtonDialog.Default)
	{
		if (options == null || options.Length == 0)
			throw new ArgumentException("An options dialog needs at least one option.", nameof(options));
		OptionButtons = options.Select((text, i) =>
		{
			var b = MakeButton(null, text);
			b.Clicked += (_, _) => Choose(i);
			return b;
		}).ToList();
		AddButtonRow(OptionButtons.ToArray());
	}

	public IReadOnlyList<Button> OptionButtons { get; }

	/// <summary>The index of the option chosen; -1 until one is.</summary>
	public int ChosenIndex { get; private set; } = -1;

	public Task<int> Answered => _answer.Task;

	void Choose(int index)
	{
		if (_answer.IsAnswered)
			return;
		ChosenIndex = index;
		_answer.Answer(this, index);
	}

	public static Task<int> Show(string message, params string[] options)
	{
		var dialog = new OptionsDialog(message, options);
		Open(dialog);
		return dialog.Answered;
	}
}
