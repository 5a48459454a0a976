/*
 * Keeps simulations as gzip-compressed serialized bytes, one entry per MapNode, and rebuilds a
 * SimRoot from them on demand. SaveSim serializes and compresses outside the lock and only inserts
 * under it. LoadSim reads the bytes under the lock, and optionally drops them there too, then
 * upgrades and deserializes outside it. WriteTo and ReadFrom carry the whole dictionary through a
 * save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Halfling;
using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
namespace Garvetix.Game;
internal class GameSimArchive
{
	public GameRoot Game { get; }

	private readonly Dictionary<MapNode, byte[]> _archive = new Dictionary<MapNode, byte[]>();

	public GameSimArchive(GameRoot game)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		Game = game;
	}

	public void SaveSim(MapNode node, SimRoot sim)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		using MemoryStream memoryStream = new MemoryStream();
		// The gzip stream is disposed before ToArray is called below, which flushes its final
		// block; taking the buffer inside this block would give truncated data.
		using (GZipStream gZipStream = new GZipStream((Stream)memoryStream, CompressionMode.Compress))
		{
			OBNode oBNode = new OBNode();
			App.ObjectBitsSerializer.Write(oBNode, sim);
			oBNode.WriteTo((Stream)gZipStream);
		}
		byte[] value = memoryStream.ToArray();
		lock (_archive)
		{
			// Add throws if the node already has a saved sim, so an entry must be loaded with
			// deleteSaved or removed before that node is saved again.
			_archive.Add(node, value);
		}
	}

	public SimRoot LoadSim(MapNode node, bool deleteSaved)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		byte[] array;
		lock (_archive)
		{
			// The indexer throws KeyNotFoundException when nothing was saved for the node; call
			// ContainsSim first if that can happen.
			array = _archive[node];
			if (deleteSaved)
			{
				_archive.Remove(node);
			}
		}
		using MemoryStream memoryStream = new MemoryStream(array);
		using MemoryStream stream = memoryStream.DecompressGzip();
		OBNode node2 = new OBNode(stream);
		// SavedSimUpgrader runs on the raw node tree before any object is built from it.
		SavedSimUpgrader.Upgrade(node2);
		using SerialState serialState = SerialState.BeginOperation();
		// Deserialized objects can fetch these from the current SerialState; PlayerState's generic
		// constructor, for one, takes its GameRoot this way.
		serialState.SetCustomObject(Game);
		serialState.SetCustomObject(node);
		return App.ObjectBitsSerializer.Read<SimRoot>(node2);
	}

	public bool ContainsSim(MapNode node)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		lock (_archive)
		{
			return _archive.ContainsKey(node);
		}
	}

	public bool RemoveSim(MapNode node)
	{
		if (node == null)
		{
			throw new ArgumentNullException("node");
		}
		lock (_archive)
		{
			return _archive.Remove(node);
		}
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		lock (_archive)
		{
			// The archive is cleared first, so entries absent from the reader are dropped rather
			// than merged with the current ones.
			_archive.Clear();
			foreach (var (key, value) in reader.Read<Dictionary<MapNode, byte[]>>())
			{
				_archive.Add(key, value);
			}
		}
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		lock (_archive)
		{
			writer.Write(_archive);
		}
	}
}
