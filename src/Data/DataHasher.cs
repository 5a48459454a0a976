/*
 * Fingerprints the game's rules data with MD5 and compares it with a stored fingerprint.
 * CalculateDataHash walks each root in HASH_PATHS through HashPath, which feeds the path and
 * contents of every non-hidden .rules file into one running MD5 in sorted order. It then finalizes
 * the hash as lowercase hex. GenerateDatahashFile stores that string, and ValidateDataHash
 * recomputes it and compares the two.
 */
using Halfling.IO;
using Halfling.Logging;
using System.Security.Cryptography;

namespace Garvetix.Data;

internal static class DataHasher
{
    /// <summary>
    /// Relative to the working directory, as is DATAHASH_FILE.
    /// </summary>
    private static readonly string[] HASH_PATHS = new[] { "Data" };
    private const string DATAHASH_FILE = "datahash";

    public static string CalculateDataHash()
    {
        using (var md5 = MD5.Create())
        {
            foreach (var path in HASH_PATHS)
            {
                HashPath(path, md5);
            }

            // The empty final block closes the hash; md5.Hash is read only after this call, giving
            // 32 lowercase hex characters once the dashes are removed.
            md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

            return BitConverter.ToString(md5.Hash!).Replace("-", "").ToLower();
        }
    }

    public static void GenerateDatahashFile()
    {
        var hash = CalculateDataHash();
        using var file = new FileStream(DATAHASH_FILE, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(file);
        // BinaryWriter.Write(string) writes a length-prefixed string, which is the format
        // ReadString in ValidateDataHash expects.
        writer.Write(hash);
    }

    /// <summary>
    /// Returns false when the file is missing, unreadable or mismatched; exceptions are logged, not
    /// thrown.
    /// </summary>
    public static bool ValidateDataHash()
    {
        if (!System.IO.File.Exists(DATAHASH_FILE))
        {
            return false;
        }

        try
        {
            string expectedHash;
            using (var file = new FileStream(DATAHASH_FILE, FileMode.Open, FileAccess.Read))
            using (var reader = new BinaryReader(file))
            {
                expectedHash = reader.ReadString();
            }

            string actualHash = CalculateDataHash();

            Logger.Log("Actual data hash: " + actualHash);
            Logger.Log("Expected data hash: " + expectedHash);

            return actualHash == expectedHash;
        }
        catch (Exception e)
        {
            Logger.Log(e.ToString());
            return false;
        }
    }

    /// <summary>
    /// Compute the MD5 hash of the given file or directory.
    /// </summary>
    private static void HashPath(string path, MD5 md5)
    {
        // Ignore source ship files
        if (Path.GetFileName(path).StartsWith("source.", StringComparison.Ordinal))
        {
            return;
        }

        // Ignore hidden files
        if (Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal))
        {
            return;
        }

        // The name checks above also apply to directories, so a directory named like .git or
        // starting with source. is skipped with its whole subtree.
        if (Directory.Exists(path))
        {
            // In a directory only *.rules files are hashed, so other files under Data never change
            // the result.
            var dir = new DirectoryInfo(path);

            // Ignore hidden directories
            if ((dir.Attributes & FileAttributes.Hidden) != 0)
            {
                return;
            }

            // Recursively hash all rules files in the directory
            foreach (string file in Directory.GetFiles(path, "*.rules").OrderBy(p => p))
            {
                // Files are ordered with the default string comparer and subdirectories with
                // ordinal comparison, so the walk order is fixed for a given set of names.
                HashPath(file, md5);
            }

            // Recursively hash all subdirectories
            foreach (string subdir in Directory.GetDirectories(path).OrderBy(p => p, StringComparer.Ordinal))
            {
                HashPath(subdir, md5);
            }
        }
        else
        {
            var file = new FileInfo(path);

            // Ignore hidden files
            if ((file.Attributes & FileAttributes.Hidden) != 0)
            {
                return;
            }

            // The path is hashed before the contents, so renaming or moving a file changes the
            // hash even when its bytes do not.
            byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(path);
            md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);

            byte[] fileBytes = File.ReadAllBytes(path);
            md5.TransformBlock(fileBytes, 0, fileBytes.Length, fileBytes, 0);
        }
    }
}
