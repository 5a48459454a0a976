using System;
using System.IO;
using System.Reflection;
using Garvetix.GalaxyMap;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	//This serializer will attempt to convert a MapNode into its ObjectID, and store the ObjectID to the output.
	//When reading it back in, it will resolve the ObjectID to the MapNode that it refers to.
	internal class MapNodeReferenceSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private readonly GameRoot _game;

		public MapNodeReferenceSerializer(GameRoot game)
		{
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(MapNode);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			MapNode mapNode = (MapNode)obj;
			bool hasMapNode = mapNode != null;
			// Null is encoded as a lone false flag, so Read returns null without reading an ID.
			dest.Write(hasMapNode);
			if (hasMapNode)
			{
				mapNode.UniqueID.WriteTo(dest);
			}
		}

		public bool CanRead(Type type)
		{
			return type == typeof(MapNode);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			bool hasMapNode = source.ReadBoolean();
			if (hasMapNode)
			{
				ObjectID objectID = ObjectID.ReadFrom(source);
				// Only the ID is sent, so the node must already be present in the reading game's
				// map.
				return _game.Map.Nodes[objectID];
			}
			return null;
		}
	}
}
