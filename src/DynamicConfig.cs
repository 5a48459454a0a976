/*
 * Downloads an object-text config file from a URL and reads it with the app's serializer, passing
 * the single shared Instance as the target. On success it then raises DynamicConfigUpdated with a
 * null sender.
 */
using System;
using System.IO;
using Halfling;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;

namespace Garvetix;

[ReflectiveSerialization(Explicit = true)]
internal class DynamicConfig
{
	public static DynamicConfig Instance { get; } = new DynamicConfig();

	public static event EventHandler<EventArgs>? DynamicConfigUpdated;
	private DynamicConfig()
	{
	}

	/// <summary>
	/// Callers of this async void method cannot await it or catch its failures, so any download or
	/// parse exception is logged here and the update event is skipped.
	/// </summary>
	public static async void DownloadDynamicConfig(string configUrl)
	{
		try
		{
			using (Stream otFileStream = await Util.DownloadFileAsync(configUrl))
			{
				ObjectTextSerializer serializer = App.ObjectTextSerializer;
				OTFile otFile = new OTFile(new StreamReader(otFileStream));
				serializer.ReadContent(otFile, Instance, ReadFlags.None, null, null);
				DynamicConfigUpdated?.Invoke(null, EventArgs.Empty);
			}
		}
		catch (Exception e)
		{
			Logger.Log(e.ToString());
		}
	}
}
