// Stands in for the missing Halfling engine: the developer editing attributes ([Editable], [Invokable], ...), IEditable, EditorBase<T>, ArrayEditor and EditorHelpers.
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Halfling.Developer.Editing;

/// <summary>A member that the developer editors show.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class EditableAttribute : Attribute
{
	/// <summary>The label shown instead of the member name.</summary>
	public string? Name { get; set; }
	public bool MultiLine { get; set; } = true;
	/// <summary>The elements of a collection may be of derived types.</summary>
	public bool ElementsPolymorphic { get; set; }
	public bool Nullable { get; set; }
}

/// <summary>Marks a method that the developer tools offer to call from an object's editor.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class InvokableAttribute : Attribute
{
}

/// <summary>Opts a class into the reflective editors; with <see cref="Explicit"/> only [Editable] members show.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class ReflectiveEditingAttribute : Attribute
{
	public bool Explicit { get; set; }
}

/// <summary>The editors may make instances of this type's concrete subclasses.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public sealed class EditorInstantiateSubclassesAttribute : Attribute
{
}

/// <summary>An editor class (an EditorBase&lt;T&gt;) used for every value of its type.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DefaultEditorAttribute : Attribute
{
}

/// <summary>A value that shows its own editor.</summary>
public interface IEditable
{
	EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo? member = null, string curPath = "", EditorFlags flags = EditorFlags.None);
	object OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member = null, string curPath = "", EditorFlags flags = EditorFlags.None);
}

/// <summary>An editor for values of some types.</summary>
public interface IEditor
{
	bool CanEdit(Type type);
	EditorFormFactor GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo? member, object? curValue, string curPath, EditorFlags flags);
	object? OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo? member, object? curValue, string curPath, EditorFlags flags);
}

/// <summary>The base of an editor for values of type <typeparamref name="T"/>.</summary>
public abstract class EditorBase<T> : IEditor
{
	public bool CanEdit(Type type) => type == typeof(T);

	protected virtual EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo? member, T curValue, string curPath, EditorFlags flags)
		=> EditorFormFactor.Default;

	/// <summary>Shows the editor and returns the value as edited.</summary>
	protected abstract T OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, T curValue, string curPath, EditorFlags flags);

	EditorFormFactor IEditor.GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo? member, object? curValue, string curPath, EditorFlags flags)
		=> GetEditorFormFactor(ef, member, (T)curValue!, curPath, flags);

	object? IEditor.OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo? member, object? curValue, string curPath, EditorFlags flags)
		=> OnEditorGui(gui, ef, member, (T)curValue!, curPath, flags);
}

/// <summary>The editor of arrays and lists: a section with an editor per element.</summary>
public class ArrayEditor : IEditor
{
	public bool CanEdit(Type type) => typeof(IList).IsAssignableFrom(type);

	public EditorFormFactor GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo? member, object? curValue, string curPath, EditorFlags flags)
		=> EditorFormFactor.Array;

	public object? OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo? member, object? curValue, string curPath, EditorFlags flags)
	{
		if (curValue is not IList list)
			return curValue;
		for (int i = 0; i < list.Count; i++)
		{
			var edited = ef.OnEditorGui(gui, member, list[i], $"{curPath}[{i}]", flags, false);
			if (!list.IsReadOnly && !Equals(edited, list[i]))
				list[i] = edited;
		}
		return curValue;
	}
}

public static class EditorHelpers
{
	/// <summary>Shown on widgets that have a context menu.</summary>
	public static QuickWidgetModifier ContextMenuTooltip { get; } = QuickWidgetModifier.From(w => w.ToolTips.Text = "Right-click for more options.");

	/// <summary>The modifier that disables input when the flags say read-only; null otherwise.</summary>
	public static QuickWidgetModifier? ReadOnly(EditorFlags flags) => (flags & EditorFlags.ReadOnly) != 0 ? QuickWidgetModifiers.InputDisabled : null;

	/// <summary>The concrete types of the loaded assemblies that derive from <paramref name="baseType"/>, by name.</summary>
	public static IEnumerable<Type> GetInstantiatableSubclassesOf(Type baseType)
		=> Serialization.TypeModel.AllTypes()
			.Where(t => !t.IsAbstract && !t.IsInterface && !t.IsGenericTypeDefinition && baseType.IsAssignableFrom(t) && t != baseType)
			.OrderBy(t => t.Name, StringComparer.Ordinal);

	/// <summary>A new instance: by its parameterless constructor (of any access), or uninitialized if it has none.</summary>
	public static object CreateNewInstanceOf(Type type)
	{
		var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
		if (ctor != null)
			return Serialization.TypeModel.Invoke(ctor, null, Array.Empty<object?>())!;
		return type.IsValueType ? Activator.CreateInstance(type)! : FormatterServices.GetUninitializedObject(type);
	}

	/// <summary>The [DefaultEditor] editor for values of <paramref name="type"/>, or null.</summary>
	public static IEditor? FindDefaultEditor(Type type)
		=> Serialization.TypeModel.AllTypes()
			.Where(t => !t.IsAbstract && t.IsDefined(typeof(DefaultEditorAttribute), false) && typeof(IEditor).IsAssignableFrom(t))
			.Select(t => (IEditor)Serialization.SerializerCache.Get(t))
			.FirstOrDefault(e => e.CanEdit(type));
}
