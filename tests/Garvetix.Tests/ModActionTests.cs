/*
 * Each test reads one mod action from its text, applies it to a fresh tree parsed from the Rules
 * text, and reads the results back by path. Apply parses a new tree on every call, so every action
 * in a test starts from the same Rules tree. Value and Items read fields and lists for the
 * asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvetix.Mods;
using Halfling;
using Halfling.ObjectText;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The mod actions, read from mod.rules text, applied to a rules tree before it is read.</summary>
	public class ModActionTests
	{
		/// <summary>
		/// Ships is a group holding the Scout group and the Hull field, Parts a list of three
		/// items, Base a group, and Ref a field that refers to Base.
		/// </summary>
		const string Rules = "Ships { Scout { Speed = 5; Armor = 1; } Hull = 3; } Parts [ a, b, c ] Base { X = 1; } Ref = @Base;";

		static OTFile Apply(string action, string rules = Rules)
		{
			// Apply reads the action through App.ObjectTextSerializer, so TestApp.Init comes
			// before it.
			TestApp.Init();
			var file = new OTFile(new StringReader(rules));
			// The action text becomes the value of a field named A, which is then read at path "A"
			// as a ModAction.
			var actionFile = new OTFile(new StringReader("A = " + action));
			App.ObjectTextSerializer.ReadFromPath<ModAction>(actionFile, "A").ApplyAction(file);
			return file;
		}

		/// <summary>
		/// The node is cast to OTFieldNode, so a path naming a group or list fails the cast; a null
		/// result is a field that exists with a null value.
		/// </summary>
		static string? Value(OTFile file, string path) => ((OTFieldNode)file.FindAtPath(path)).Value;

		static List<string?> Items(OTFile file, string path)
		{
			var items = new List<string?>();
			// Items are read by index path: after one AddMany they are Parts/0 to Parts/4.
			for (int i = 0; i < ((OTListNode)file.FindAtPath(path)).Count; i++)
				items.Add(Value(file, path + "/" + i));
			return items;
		}

		[Fact]
		public void OverridesReplaceAddAndNullKeysOfAGroup()
		{
			var file = Apply("{ Type = Overrides; OverrideIn = Ships/Scout; Overrides { Speed = 9; Shield = 4; Armor = null; } }");
			Assert.Equal("9", Value(file, "Ships/Scout/Speed"));
			Assert.Equal("4", Value(file, "Ships/Scout/Shield"));
			Assert.Null(Value(file, "Ships/Scout/Armor"));
			// Scout had Speed and Armor; Shield is added and Armor stays as a null key, so the
			// count is 3, not 2.
			Assert.Equal(3, ((OTGroupNode)file.FindAtPath("Ships/Scout")).Count);
		}

		[Fact]
		public void AddManyInsertsInOrderAtTheIndexOrAtTheEnd()
		{
			// Index 1 keeps a at 0, puts x at 1 and y at 2, and moves b and c to 3 and 4.
			var file = Apply("{ Type = AddMany; AddTo = Parts; Index = 1; ManyToAdd [ x, y ] }");
			Assert.Equal(new[] { "a", "x", "y", "b", "c" }, Items(file, "Parts"));

			file = Apply("{ Type = AddMany; AddTo = Parts; ManyToAdd [ x, y ] }");
			Assert.Equal(new[] { "a", "b", "c", "x", "y" }, Items(file, "Parts"));
		}

		[Fact]
		public void RemoveAndRemoveManyTakeNodesOutOneAfterAnother()
		{
			var file = Apply("{ Type = Remove; Remove = Ships/Scout/Armor; }");
			Assert.False(file.ExistsAtPath("Ships/Scout/Armor"));
			Assert.True(file.ExistsAtPath("Ships/Scout/Speed"));

			// Each path is found after the removals before it: Parts/0 twice takes a, then b.
			file = Apply("{ Type = RemoveMany; RemoveMany [ Parts/0, Parts/0, Ships/Hull ] }");
			Assert.Equal(new[] { "c" }, Items(file, "Parts"));
			Assert.False(file.ExistsAtPath("Ships/Hull"));
		}

		[Fact]
		public void ReplaceSwapsTheReferenceItselfNotWhatItPointsAt()
		{
			var file = Apply("{ Type = Replace; Replace = Ref; With { X = 2; } }");
			// The Ref field becomes the group from With, while Base keeps X = 1.
			Assert.Equal("2", Value(file, "Ref/X"));
			Assert.Equal("1", Value(file, "Base/X"));
		}

		[Fact]
		public void MissingTargetsAreMadeOrSkippedByTheFlags()
		{
			var file = Apply("{ Type = Overrides; OverrideIn = Ships/Frigate; CreateIfNotExisting = true; Overrides { Speed = 2; } }");
			Assert.Equal("2", Value(file, "Ships/Frigate/Speed"));
			file = Apply("{ Type = AddMany; AddTo = Ships/Scout/Tags; CreateIfNotExisting = true; ManyToAdd [ fast ] }");
			Assert.Equal(new[] { "fast" }, Items(file, "Ships/Scout/Tags"));

			// Each skipped action must leave the tree's text exactly as a fresh parse of Rules
			// writes it.
			string original = new OTFile(new StringReader(Rules)).GetDefiningText();
			foreach (var action in new[]
			{
				"{ Type = Overrides; OverrideIn = Nope; IgnoreIfNotExisting = true; Overrides { Speed = 2; } }",
				"{ Type = AddMany; AddTo = Nope; IgnoreIfNotExisting = true; ManyToAdd [ x ] }",
				"{ Type = Remove; Remove = Nope; IgnoreIfNotExisting = true; }",
				"{ Type = Replace; Replace = Nope; IgnoreIfNotExisting = true; With = 1; }",
			})
				Assert.Equal(original, Apply(action).GetDefiningText());

			// RemoveMany skips only the missing path.
			file = Apply("{ Type = RemoveMany; IgnoreIfNotExisting = true; RemoveMany [ Nope, Ships/Hull ] }");
			Assert.False(file.ExistsAtPath("Ships/Hull"));
		}

		[Fact]
		public void ActionsRefuseMissingOrWrongTargets()
		{
			Assert.Throws<KeyNotFoundException>(() => Apply("{ Type = Overrides; OverrideIn = Nope; Overrides { A = 1; } }"));
			Assert.Throws<KeyNotFoundException>(() => Apply("{ Type = AddMany; AddTo = Nope; ManyToAdd [ x ] }"));
			Assert.Throws<KeyNotFoundException>(() => Apply("{ Type = Remove; Remove = Nope; }"));
			Assert.Throws<KeyNotFoundException>(() => Apply("{ Type = Replace; Replace = Nope; With = 1; }"));
			Assert.Throws<KeyNotFoundException>(() => Apply("{ Type = RemoveMany; RemoveMany [ Nope ] }"));

			// Overrides needs a group and Parts is a list; AddMany needs a list and Ships is a
			// group.
			Assert.Throws<InvalidOperationException>(() => Apply("{ Type = Overrides; OverrideIn = Parts; Overrides { A = 1; } }"));
			Assert.Throws<InvalidOperationException>(() => Apply("{ Type = AddMany; AddTo = Ships; ManyToAdd [ x ] }"));
			// An empty path names the file's root, which can't be removed.
			Assert.Contains("root of a file", Assert.ThrowsAny<Exception>(() => Apply("{ Type = Remove; Remove = \"\"; }")).Message);
		}
	}
}
