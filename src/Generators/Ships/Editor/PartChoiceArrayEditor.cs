/*
 * Two default editors for choosing ship parts. The array editor lets the shared ArrayEditor draw
 * and edit a PartRules array, then fills any null slot with the first part of the current
 * serialization operation's ShipGenerator. The single-ID editor reads ShipRules from the data
 * stack, shows every part's name in a drop list and returns the chosen part's ID.
 */
namespace Garvetix.Generators.Ships.Editor;

using System;
using System.Linq;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Serialization;

[DefaultEditor]
internal class PartChoiceArrayEditor : EditorBase<PartRules[]>
{
	private static readonly ArrayEditor _arrayEditor = new ArrayEditor();

	protected override EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo? member, PartRules[] curValue, string curPath, EditorFlags flags)
	{
		return _arrayEditor.GetEditorFormFactor(ef, typeof(PartRules[]), member, curValue, curPath, flags);
	}

	protected override PartRules[] OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, PartRules[] curValue, string curPath, EditorFlags flags)
	{
		curValue = (PartRules[]) _arrayEditor.OnEditorGui(gui, ef, typeof(PartRules[]), member, curValue, curPath, flags)!;
		
		for (int i = 0; i < curValue.Length; i++)
		{
			// A null slot becomes the first part from the generator's ship rules, so the returned
			// array holds no nulls as long as Parts is not empty.
			if (curValue[i] == null)
			{
				// This lookup needs a serialization operation in progress that carries a
				// ShipGenerator as its custom object.
				var shipRules = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules;
				curValue[i] = shipRules.Parts[0];
			}
		}
		
		return curValue;
	}
}

[DefaultEditor]
internal class PartChoiceEditor : EditorBase<ID<PartRules>>
{
	protected override ID<PartRules> OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, ID<PartRules> curValue, string curPath, EditorFlags flags)
	{
		ShipRules shipRules = Halfling.DataStack.Get<ShipRules>();
		// An ID missing from PartsByID leaves part null, so IndexOf returns -1 as long as Parts
		// holds no null entry.
		shipRules.PartsByID.TryGetValue(curValue, out PartRules? part);
		var options = shipRules.Parts.Select(p => p.NameKey.Text).ToList();
		var index = Array.IndexOf(shipRules.Parts, part);
		gui.DropList(options, ref index, EditorHelpers.ReadOnly(flags));
		
		// A negative index falls back to the first part, so an unknown or default ID is turned
		// into a valid one.
		if (index < 0)
		{
			return shipRules.Parts[0].ID;
		}
		return shipRules.Parts[index].ID;
	}
}
