using System;
using System.IO;
using System.Reflection;
using Garvetix.Simulation.Doodads;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	//This serializer will attempt to convert a Doodad into its ObjectID, and store the ObjectID to the output.
	//When reading it back in, it will resolve the ObjectID to the Doodad that it refers to.
	internal class DoodadReferenceSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private readonly GameRoot _game;

		public DoodadReferenceSerializer(GameRoot game)
		{
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(Doodad);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			Doodad doodad = (Doodad)obj;
			bool hasDoodad = doodad != null;
			// A false flag stands for null and no ID follows it; Read must consume the same
			// layout.
			dest.Write(hasDoodad);
			if (hasDoodad)
			{
				doodad.UniqueID.WriteTo(dest);
			}
		}

		public bool CanRead(Type type)
		{
			return type == typeof(Doodad);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			bool hasDoodad = source.ReadBoolean();
			if (hasDoodad)
			{
				ObjectID objectID = ObjectID.ReadFrom(source);
				// The doodad must already be registered in the simulation on the reading side,
				// since only its ID crosses the wire.
				return _game.Sim.Doodads[objectID];
			}
			return null;
		}
	}
}
