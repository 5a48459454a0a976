// Stands in for the missing Halfling engine: HashWriter, a BinaryWriter whose bytes make a hash string (cache names, design hashes).
using System.Security.Cryptography;

namespace Halfling.PortableHashing;

/// <summary>A BinaryWriter that keeps what is written, for <see cref="ComputeHashString"/>.</summary>
public class HashWriter : BinaryWriter
{
	public HashWriter() : base(new MemoryStream())
	{
	}

	/// <summary>The SHA-256 of everything written so far, in lower-case hex.</summary>
	public string ComputeHashString()
	{
		Flush();
		using var sha = SHA256.Create();
		var hash = sha.ComputeHash(((MemoryStream)BaseStream).ToArray());
		return string.Concat(hash.Select(b => b.ToString("x2")));
	}
}
