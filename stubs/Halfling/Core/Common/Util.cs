// Stand-in for the missing Halfling engine: Util (swapping, array growth, opening files and links, downloading, finding attributed types).
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace Halfling;

public static class Util
{
	public static void Swap<T>(ref T a, ref T b)
	{
		T t = a;
		a = b;
		b = t;
	}

	/// <summary>Grows the array (keeping its items) so that it holds at least <paramref name="capacity"/> items.</summary>
	public static void EnsureCapacity<T>(ref T[] array, int capacity)
	{
		if (array == null)
			array = new T[capacity];
		else if (array.Length < capacity)
			Array.Resize(ref array, Math.Max(capacity, array.Length * 2));
	}

	/// <summary>Opens a file, folder or link with the system's default handler.</summary>
	public static void ShellExecute(string path)
	{
		using var p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
	}

	/// <summary>Downloads the resource at the URL into memory.</summary>
	public static async Task<Stream> DownloadFileAsync(string url)
	{
		var ms = new MemoryStream();
		await DownloadFileAsync(url, ms).ConfigureAwait(false);
		ms.Position = 0;
		return ms;
	}

	/// <summary>Downloads the resource at the URL and writes it to <paramref name="destination"/>.</summary>
	public static async Task DownloadFileAsync(string url, Stream destination)
	{
		var request = WebRequest.Create(url);
		using var response = await request.GetResponseAsync().ConfigureAwait(false);
		if (response is HttpWebResponse http && (int)http.StatusCode >= 400)
			throw new WebException("Download of " + url + " failed: " + (int)http.StatusCode + " " + http.StatusDescription);
		using var body = response.GetResponseStream();
		await body.CopyToAsync(destination).ConfigureAwait(false);
	}

	public static Task<Stream> DownloadFileAsync(Uri url) => DownloadFileAsync(url.ToString());
	public static Task DownloadFileAsync(Uri url, Stream destination) => DownloadFileAsync(url.ToString(), destination);

	/// <summary>The concrete types deriving from <paramref name="baseType"/> (in loaded assemblies) that carry the attribute, with it.</summary>
	public static IEnumerable<(Type Type, TAttribute Attribute)> GetTypesWithAttribute<TAttribute>(Type baseType) where TAttribute : Attribute
	{
		foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
		{
			Type?[] types;
			try { types = asm.GetTypes(); }
			catch (ReflectionTypeLoadException e) { types = e.Types; }
			foreach (var t in types)
			{
				if (t == null || t.IsAbstract || !baseType.IsAssignableFrom(t))
					continue;
				var attr = t.GetCustomAttribute<TAttribute>(false);
				if (attr != null)
					yield return (t, attr);
			}
		}
	}
}
