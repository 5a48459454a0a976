// Stands in for the missing Halfling engine: the editor factory of the developer tools (Halfling.Gui.Quick), which
// builds Quick GUI editors for values: the [DefaultEditor] editor of the value's type when there is one, else by
// reflection: edit fields for numbers and text, toggles for booleans, drop lists for enums, a section per element
// of a list, and a labelled row per [Editable] member of an object (members and elements that are IEditable edit
// themselves).
using System.Collections;
using System.Reflection;
using Halfling.Developer.Editing;

namespace Halfling.Gui.Quick;

[Flags]
public enum EditorFlags
{
	None = 0,
	ReadOnly = 1,
	Nullable = 2,
	MultiLine = 4,
	ElementsPolymorphic = 8,
}

/// <summary>How much room an editor takes: one row, or a section of its own.</summary>
public enum EditorFormFactor
{
	Default,
	Inline = Default,
	Expanded,
	Array,
}

public class EditorFactory
{
	static List<IEditor>? s_defaultEditors;

	/// <summary>One instance of each [DefaultEditor] editor class of the loaded assemblies.</summary>
	static List<IEditor> DefaultEditors
	{
		get
		{
			if (s_defaultEditors != null)
				return s_defaultEditors;
			var editors = new List<IEditor>();
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (assembly.IsDynamic)
					continue;
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					types = ex.Types.Where(t => t != null).ToArray()!;
				}
				foreach (var t in types)
					if (!t.IsAbstract && typeof(IEditor).IsAssignableFrom(t) && t.IsDefined(typeof(DefaultEditorAttribute), false))
						editors.Add((IEditor)EditorHelpers.CreateNewInstanceOf(t));
			}
			return s_defaultEditors = editors;
		}
	}

	/// <summary>The [DefaultEditor] editor of the type, if there is one.</summary>
	public IEditor? FindEditor(Type type) => DefaultEditors.FirstOrDefault(e => e.CanEdit(type));

	/// <summary>The form an editor of the value takes.</summary>
	public EditorFormFactor GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo? member, object? value, string curPath, EditorFlags flags)
	{
		if (FindEditor(type) is { } editor)
			return editor.GetEditorFormFactor(ef, type, member, value, curPath, flags);
		if (value is IEditable editable)
			return editable.GetEditorFormFactor(ef, member, curPath, flags);
		if (IsInline(type))
			return EditorFormFactor.Default;
		if (typeof(IList).IsAssignableFrom(type))
			return EditorFormFactor.Array;
		return EditorFormFactor.Expanded;
	}

	public EditorFormFactor GetEditorFormFactor(Type type, MemberInfo? member, object? value, string curPath, EditorFlags flags)
		=> GetEditorFormFactor(this, type, member, value, curPath, flags);

	static bool IsInline(Type type) =>
		type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);

	/// <summary>
	/// Shows an editor of the value and returns the value as edited. The value itself is edited member by member
	/// (an IEditable value calls this for its own members); its members and elements that are IEditable edit
	/// themselves. With noFoldout, an object's members are shown without its title.
	/// </summary>
	public object? OnEditorGui(QuickGui gui, MemberInfo? member, object? value, string curPath, EditorFlags flags = EditorFlags.None, bool noFoldout = false)
	{
		if (gui == null)
			throw new ArgumentNullException(nameof(gui));
		return Edit(gui, member, value, curPath, flags, !noFoldout, false);
	}

	object? Edit(QuickGui gui, MemberInfo? member, object? value, string curPath, EditorFlags flags, bool showLabel, bool dispatchEditable)
	{
		var readOnly = (flags & EditorFlags.ReadOnly) != 0 ? QuickWidgetModifiers.InputDisabled : null;
		string label = MemberLabel(member);

		if (value == null)
		{
			if (showLabel)
				gui.Label($"{label}: null", QuickWidgetModifiers.TextAlignLeft);
			return null;
		}
		var type = value.GetType();
		if (FindEditor(type) is { } editor)
		{
			if (!showLabel || string.IsNullOrEmpty(label))
				return editor.OnEditorGui(gui, this, type, member, value, curPath, flags);
			using (gui.InlineLabelLayout(label))
				return editor.OnEditorGui(gui, this, type, member, value, curPath, flags);
		}
		if (dispatchEditable && value is IEditable editable)
			return editable.OnEditorGui(gui, this, member, curPath, flags);

		if (IsInline(type))
		{
			if (!showLabel || string.IsNullOrEmpty(label))
				return EditInline(gui, value, readOnly);
			using (gui.InlineLabelLayout(label))
				return EditInline(gui, value, readOnly);
		}

		if (value is IList list)
		{
			if (showLabel)
				gui.Label($"{label} [{list.Count}]", QuickWidgetModifiers.TextAlignLeft);
			using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.BorderPadding(16, 0, 0, 0)))
			{
				for (int i = 0; i < list.Count; i++)
				{
					var edited = Edit(gui, member, list[i], $"{curPath}[{i}]", flags, false, true);
					if (!list.IsReadOnly && !Equals(edited, list[i]))
						list[i] = edited;
				}
			}
			return value;
		}

		if (showLabel && !string.IsNullOrEmpty(label))
			gui.Label(label, QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.Bold);
		using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.BorderPadding(16, 0, 0, 0)))
		{
			foreach (var m in EditableMembers(type))
			{
				var current = GetValue(m, value);
				var edited = Edit(gui, m, current, $"{curPath}/{m.Name}", flags, true, true);
				if (!Equals(edited, current) && CanSet(m))
					SetValue(m, value, edited);
			}
		}
		return value;
	}

	static object EditInline(QuickGui gui, object value, QuickWidgetModifier? readOnly) => value switch
	{
		bool b => gui.ToggleButton(ToggleButton.Style.CheckBox, "", b, readOnly),
		float f => gui.SingleEditField(f, readOnly),
		double d => gui.DoubleEditField(d, readOnly),
		int i => gui.Int32EditField(i, readOnly),
		uint u => EditUInt32(gui, u, readOnly),
		ulong u => EditUInt64(gui, u, readOnly),
		long l => (long)gui.DoubleEditField(l, readOnly),
		string s => gui.TextField(s, readOnly),
		Enum e => EditEnum(gui, e, readOnly),
		_ => EditConvertible(gui, value, readOnly),
	};

	static object EditUInt32(QuickGui gui, uint value, QuickWidgetModifier? readOnly)
	{
		gui.UInt32EditField(ref value, readOnly);
		return value;
	}

	static object EditUInt64(QuickGui gui, ulong value, QuickWidgetModifier? readOnly)
	{
		gui.UInt64EditField(ref value, readOnly);
		return value;
	}

	static object EditEnum(QuickGui gui, Enum value, QuickWidgetModifier? readOnly)
	{
		var type = value.GetType();
		var values = Enum.GetValues(type).Cast<object>().ToList();
		var names = values.Select(v => v.ToString()!).ToList();
		int index = values.IndexOf(value);
		if (gui.DropList(names, ref index, readOnly) && index >= 0)
			return values[index];
		return value;
	}

	static object EditConvertible(QuickGui gui, object value, QuickWidgetModifier? readOnly)
	{
		var text = gui.TextField(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "", readOnly);
		try
		{
			return Convert.ChangeType(text, value.GetType(), System.Globalization.CultureInfo.InvariantCulture);
		}
		catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
		{
			return value;
		}
	}

	static string MemberLabel(MemberInfo? member)
	{
		if (member == null)
			return "";
		var attr = member.GetCustomAttribute<EditableAttribute>();
		return string.IsNullOrEmpty(attr?.Name) ? member.Name : attr!.Name!;
	}

	/// <summary>The fields and properties marked [Editable], in declaration order.</summary>
	public static IEnumerable<MemberInfo> EditableMembers(Type type)
	{
		const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		return type.GetMembers(flags)
			.Where(m => (m is FieldInfo || m is PropertyInfo { CanRead: true } p && p.GetIndexParameters().Length == 0) && m.IsDefined(typeof(EditableAttribute), true))
			.OrderBy(m => m.MetadataToken);
	}

	static object? GetValue(MemberInfo m, object target) => m switch
	{
		FieldInfo f => f.GetValue(target),
		PropertyInfo p => p.GetValue(target),
		_ => null,
	};

	static bool CanSet(MemberInfo m) => m is FieldInfo { IsInitOnly: false } || m is PropertyInfo { CanWrite: true };

	static void SetValue(MemberInfo m, object target, object? value)
	{
		if (m is FieldInfo f)
			f.SetValue(target, value);
		else if (m is PropertyInfo p)
			p.SetValue(target, value);
	}
}
