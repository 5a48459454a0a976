using System;
using System.IO;
using System.Reflection;
using Garvetix.Ships;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	//This serializer will attempt to convert a Ship into its ObjectID, and store the ObjectID to the output.
	//When reading it back in, it will resolve the ObjectID to the Ship that it refers to.
	internal class ShipReferenceSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private readonly GameRoot _game;

		public ShipReferenceSerializer(GameRoot game)
		{
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(Ship);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			Ship ship = (Ship)obj;
			bool hasShip = ship != null;
			// A false flag stands for null and no ID follows it.
			dest.Write(hasShip);
			if (hasShip)
			{
				ship.UniqueID.WriteTo(dest);
			}
		}

		public bool CanRead(Type type)
		{
			return type == typeof(Ship);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			bool hasShip = source.ReadBoolean();
			if (hasShip)
			{
				ObjectID objectID = ObjectID.ReadFrom(source);
				// Resolves against the reading side's simulation; a ship that is not there (any
				// more) reads as null.
				return _game.Sim.Ships[objectID];
			}
			return null;
		}
	}
}
