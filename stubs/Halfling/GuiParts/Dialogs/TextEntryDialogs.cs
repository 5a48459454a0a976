// Stands in for the missing Halfling engine: the text-entry dialogs (Halfling.Gui.Dialogs): a message, a text
// field and buttons. The confirming button takes input only while the entered text passes the dialog's check;
// Text is the entered text once confirmed, and null when cancelled or not yet answered.
using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>A message, a text field and one button.</summary>
[ReflectiveSerialization(Explicit = true)]
public class OneButtonTextEntryDialog : OneButtonDialog
{
	static OneButtonTextEntryDialog? s_default;
	public static new OneButtonTextEntryDialog Default => s_default ??= new OneButtonTextEntryDialog("", null, null, null);

	public OneButtonTextEntryDialog(string message, string? defaultText = null, Func<string, bool>? textCheck = null)
		: this(message, defaultText, textCheck, Default) { }

	protected OneButtonTextEntryDialog(string message, string? defaultText, Func<string, bool>? textCheck, OneButtonTextEntryDialog? template)
		: base(message, null, template)
	{
		TextCheck = textCheck;
		TextEditField = template != null ? new TextEditField(template.TextEditField) : new TextEditField(TextEditField.Style.SingleLine);
		TextEditField.Text = defaultText ?? "";
		OuterBox.AddChild(TextEditField);
		TextEditField.TextChanged += (_, _) => UpdateButton();
		UpdateButton();
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public TextEditField TextEditField { get; }

	public Func<string, bool>? TextCheck { get; }

	/// <summary>The entered text once the button was pressed, else null.</summary>
	public string? Text { get; private set; }

	void UpdateButton() => Button.SelfInputActive = TextCheck?.Invoke(TextEditField.Text) ?? true;

	protected override void OnAnswered() => Text = TextEditField.Text;

	public static Task<string?> Show(string message, string? defaultText = null, Func<string, bool>? textCheck = null)
	{
		var dialog = new OneButtonTextEntryDialog(message, defaultText, textCheck);
		Open(dialog);
		return dialog.Answered.ContinueWith(_ => dialog.Text, TaskContinuationOptions.ExecuteSynchronously);
	}
}

/// <summary>A message, a text field, a confirming and a cancelling button.</summary>
[ReflectiveSerialization(Explicit = true)]
public class TwoButtonTextEntryDialog : TwoButtonDialog
{
	static TwoButtonTextEntryDialog? s_default;
	static TwoButtonTextEntryDialog? s_defaultPassword;

	public static new TwoButtonTextEntryDialog Default => s_default ??= new TwoButtonTextEntryDialog("", null, null, null, null, null, false);

	/// <summary>The template of password entry (its text field hides what is typed).</summary>
	public static TwoButtonTextEntryDialog DefaultPassword => s_defaultPassword ??= new TwoButtonTextEntryDialog("", null, null, null, null, null, true);

	public TwoButtonTextEntryDialog(string message, string? defaultText = null, string? option1Text = null, string? option2Text = null, Func<string, bool>? filenameCheck = null)
		: this(message, defaultText, option1Text, option2Text, filenameCheck, Default, false) { }

	public TwoButtonTextEntryDialog(TwoButtonTextEntryDialog template, string message, string? defaultText = null, string? option1Text = null, string? option2Text = null, Func<string, bool>? filenameCheck = null)
		: this(message, defaultText, option1Text, option2Text, filenameCheck, template ?? throw new ArgumentNullException(nameof(template)), false) { }

	protected TwoButtonTextEntryDialog(string message, string? defaultText, string? option1Text, string? option2Text, Func<string, bool>? textCheck, TwoButtonTextEntryDialog? template, bool password)
		: base(message, option1Text, option2Text, template)
	{
		TextCheck = textCheck;
		TextEditField = template != null
			? new TextEditField(template.TextEditField)
			: new TextEditField(password ? TextEditField.Style.Password : TextEditField.Style.SingleLine);
		TextEditField.Text = defaultText ?? "";
		OuterBox.AddChild(TextEditField);
		TextEditField.TextChanged += (_, _) => UpdateButton();
		UpdateButton();
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public TextEditField TextEditField { get; }

	/// <summary>The check the text must pass for the first button to take input.</summary>
	public Func<string, bool>? TextCheck { get; }

	/// <summary>The entered text once confirmed with the first button; null when cancelled or unanswered.</summary>
	public string? Text { get; private set; }

	void UpdateButton() => Option1Button.SelfInputActive = TextCheck?.Invoke(TextEditField.Text) ?? true;

	protected override void OnResponded(DialogResponse response)
	{
		Text = response == DialogResponse.Option1 ? TextEditField.Text : null;
	}

	public static new Task<string?> Show(string message, string? defaultText = null, string? option1Text = null, string? option2Text = null, Func<string, bool>? filenameCheck = null)
		=> ShowDialog(new TwoButtonTextEntryDialog(message, defaultText, option1Text, option2Text, filenameCheck));

	public static Task<string?> Show(TwoButtonTextEntryDialog template, string message, string? defaultText = null, string? option1Text = null, string? option2Text = null, Func<string, bool>? filenameCheck = null)
		=> ShowDialog(new TwoButtonTextEntryDialog(template, message, defaultText, option1Text, option2Text, filenameCheck));

	static Task<string?> ShowDialog(TwoButtonTextEntryDialog dialog)
	{
		Open(dialog);
		return dialog.Answered.ContinueWith(_ => dialog.Text, TaskContinuationOptions.ExecuteSynchronously);
	}
}
