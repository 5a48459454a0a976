/*
 * Checks that DataHasher turns the visible .rules files under Data, path and contents together,
 * into a datahash file in the working folder, and that validation fails once a rule changes or
 * that file is missing or unreadable.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Garvetix.Data;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// These tests use relative paths, so they share a collection, and xUnit does not run a
	/// collection's tests in parallel.
	/// </summary>
	[Collection(WorkingFolder.Name)]
	public class DataHasherTests
	{
		[Fact]
		public void DatahashFileHoldsTheMD5OfTheRulesAndValidatesThem()
		{
			using var tmp = new TempFolder();
			tmp.Write("Data/rules.rules", "A = 1;");

			DataHasher.GenerateDatahashFile();

			string written;
			using (var reader = new BinaryReader(File.OpenRead("datahash")))
				written = reader.ReadString();
			using (var md5 = MD5.Create())
			{
				// The hashed text is the relative path, joined with the platform separator,
				// followed directly by the file's contents.
				byte[] expected = md5.ComputeHash(Encoding.UTF8.GetBytes(Path.Combine("Data", "rules.rules") + "A = 1;"));
				// The hash is lowercase hex without dashes, so its 16 bytes give 32 characters.
				Assert.Equal(BitConverter.ToString(expected).Replace("-", "").ToLowerInvariant(), written);
			}
			Assert.True(DataHasher.ValidateDataHash());

			tmp.Write("Data/rules.rules", "A = 2;");
			Assert.False(DataHasher.ValidateDataHash());
		}

		[Fact]
		public void OnlyVisibleRulesFilesCountWithTheirPaths()
		{
			using var tmp = new TempFolder();
			tmp.Write("Data/rules.rules", "A = 1;");
			tmp.Write("Data/Ships/ship.rules", "B = 1;");
			string hash = DataHasher.CalculateDataHash();

			// Hidden files and folders, source files and other extensions are skipped.
			tmp.Write("Data/.hidden.rules", "C = 1;");
			tmp.Write("Data/.git/x.rules", "C = 1;");
			tmp.Write("Data/Ships/source.ship.rules", "C = 1;");
			tmp.Write("Data/notes.txt", "C = 1;");
			Assert.Equal(hash, DataHasher.CalculateDataHash());

			// A file moved with the same bytes changes the hash.
			Directory.CreateDirectory("Data/Other");
			// The bytes are unchanged, but the path is hashed along with them.
			File.Move("Data/Ships/ship.rules", "Data/Other/ship.rules");
			Assert.NotEqual(hash, DataHasher.CalculateDataHash());
		}

		[Fact]
		public void MissingOrUnreadableDatahashDoesNotValidate()
		{
			using var tmp = new TempFolder();
			tmp.Write("Data/rules.rules", "A = 1;");
			Assert.False(DataHasher.ValidateDataHash());

			// 0xFF begins a length prefix that the stream ends before, so reading fails, and
			// validation must return false rather than throw.
			File.WriteAllBytes("datahash", new byte[] { 0xFF });
			Assert.False(DataHasher.ValidateDataHash());
		}
	}
}
