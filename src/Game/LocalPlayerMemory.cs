/*
 * Holds the local player's custom formations keyed by int and saves or restores them reflectively;
 * the dictionary is created once and has no setter, so the same instance lasts for the object's
 * lifetime.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Formations;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
namespace Garvetix.Game;
[ReflectiveSerialization(Explicit = true)]
internal class LocalPlayerMemory
{
	[Serialize(Optional = true, ReadContentOnly = true)]
	public Dictionary<int, CustomFormation> CustomFormations { get; } = new Dictionary<int, CustomFormation>();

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
}
