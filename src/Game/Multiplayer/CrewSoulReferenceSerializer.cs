using System;
using System.IO;
using System.Reflection;
using Garvetix.Crew;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	//This serializer will attempt to convert a CrewSoul into its ObjectID, and store the ObjectID to the output.
	//When reading it back in, it will resolve the ObjectID to the CrewSoul that it refers to.
	internal class CrewSoulReferenceSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private readonly GameRoot _game;

		public CrewSoulReferenceSerializer(GameRoot game)
		{
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(CrewSoul);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			CrewSoul soul = (CrewSoul)obj;
			bool hasSoul = soul != null;
			// The flag is written before the ID so a null reference costs one byte and the reader
			// knows whether an ID follows.
			dest.Write(hasSoul);
			if (hasSoul)
			{
				soul.UniqueID.WriteTo(dest);
			}
		}

		public bool CanRead(Type type)
		{
			return type == typeof(CrewSoul);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			bool hasSoul = source.ReadBoolean();
			if (hasSoul)
			{
				ObjectID objectID = ObjectID.ReadFrom(source);
				// Resolves against the live simulation, so the crew member must already exist on
				// the reading side when this is read.
				return _game.Sim.Crew[objectID];
			}
			return null;
		}
	}
}
