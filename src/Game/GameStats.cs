/*
 * Tracks the FTL jump count and total play time, saves and restores them reflectively, and copies
 * them into a metrics property map.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
namespace Garvetix.Game;
[ReflectiveSerialization(Explicit = true)]
public class GameStats
{
	/// <summary>
	/// Play time is kept as a backdated start moment, not a duration: loading 2 hours sets this to
	/// now minus 2 hours, and 30 minutes later TotalPlayTime reads 2.5 hours.
	/// </summary>
	private DateTime p_totalPlayTimeCalculateDate = DateTime.Now;

	[Serialize(Optional = true)]
	public int NumFtlJumps { get; internal set; }

	[Serialize(Optional = true)]
	public TimeSpan TotalPlayTime
	{
		get
		{
			return DateTime.Now - p_totalPlayTimeCalculateDate;
		}
		private set
		{
			p_totalPlayTimeCalculateDate = DateTime.Now - value;
		}
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.ReflectiveWrite(this);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		reader.ReflectiveRead(this);
	}

	public void AddMetricsProperties(Dictionary<string, object> properties)
	{
		properties["num_ftl_jumps"] = NumFtlJumps;
		properties["total_play_minutes"] = TotalPlayTime.TotalMinutes;
	}
}
