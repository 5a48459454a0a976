/*
 * Serializes a simulation object as a reference, not its contents. It writes a presence flag and,
 * if present, the object's unique ID. On read, it resolves the ID through the game's simulation,
 * so the reading side must hold the same objects under the same IDs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Garvetix.Simulation;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	internal class SimObjectReferenceSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private readonly GameRoot _game;

		public SimObjectReferenceSerializer(GameRoot game)
		{
			if (game == null) { throw new ArgumentNullException(nameof(game)); }
			_game = game;
		}

		/// <summary>
		/// Matches the exact SimObject type only, not derived types.
		/// </summary>
		public bool CanWrite(Type type) => type == typeof(SimObject);

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			var simObj = (SimObject)obj;

			bool notNull = !object.ReferenceEquals(simObj, null);
			// The flag lets a null reference round-trip as null without writing an ID.
			dest.Write(notNull);

			if (notNull)
			{
				simObj.UniqueID.WriteTo(dest);
			}
		}

		public bool CanRead(Type type) => type == typeof(SimObject);

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			bool notNull = source.ReadBoolean();
			if (notNull)
			{
				var uniqueID = ObjectID.ReadFrom(source);
				// The result is whatever the simulation's indexer returns for this ID.
				return _game.Sim[uniqueID];
			}
			return null;
		}
	}
}
