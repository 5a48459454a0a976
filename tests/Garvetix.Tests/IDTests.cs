using System;
using System.IO;
using Garvetix.Data;
using Halfling;
using Halfling.ObjectText;
using Xunit;

namespace Garvetix.Tests
{
	public class IDTests
	{
		sealed class Part { }

		[Fact]
		public void IDsReadFromRulesMatchWhateverTheCaseAndWriteBackTheFirstSpelling()
		{
			// Sets up the app so that App.ObjectTextSerializer can be used below.
			TestApp.Init();
			// The GUID suffix makes the name unique, so the spelling created on the next line is
			// the first one seen.
			string name = "Laser" + Guid.NewGuid().ToString("N");
			var id = new ID<Part>(name);

			// The rules text spells the ID in upper case, yet it reads back equal to the
			// mixed-case ID and with its spelling.
			var file = new OTFile(new StringReader($"Part = {name.ToUpperInvariant()};"));
			var read = App.ObjectTextSerializer.ReadFromPath<ID<Part>>(file, "Part");
			Assert.Equal(id, read);
			Assert.Equal(name, read.ToString());

			var written = new OTFile();
			App.ObjectTextSerializer.WriteToPath(written, "Part", read);
			Assert.Equal(name, ((OTFieldNode)written.FindAtPath("Part")).Value);
		}

		[Fact]
		public void TheEmptyIDIsTheDefaultAndIDsSortByName()
		{
			// An ID made from the empty string equals the default ID, and the default prints as
			// "".
			Assert.Equal(default, new ID<Part>(""));
			Assert.Equal("", default(ID<Part>).ToString());

			// Made in the other order, they still sort by name.
			string suffix = Guid.NewGuid().ToString("N");
			var b = new ID<Part>("b" + suffix);
			var a = new ID<Part>("a" + suffix);
			Assert.True(a.CompareTo(b) < 0);
			Assert.True(b.CompareTo(a) > 0);
			// The upper-case "A" compares equal, so ordering ignores case.
			Assert.Equal(0, a.CompareTo(new ID<Part>("A" + suffix)));
		}
	}
}
