using System;
using System.IO;
using System.Reflection;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	//This serializer writes a queued construction, door construction or repair as the key it is
	//queued under in its ship's ConstructionManager (the part, door or repaired part), not as its
	//contents. Reading looks the key up in the ConstructionManager of the ship that the surrounding
	//operation holds as its custom object (see ResourceSinkSerializer, which reads that ship first).
	internal class QueuedConstructionReferenceSerializer : IBinarySerializer, IBinaryDeserializer
	{
		private enum QueuedType : byte
		{
			Null = 0,
			PartConstruction = 1,
			DoorConstruction = 2,
			PartRepair = 3,
		}

		public QueuedConstructionReferenceSerializer(GameRoot game)
		{
			// The game is not needed: the keys resolve through the ship of the current operation.
			if (game == null) throw new ArgumentNullException("game");
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(QueuedPartConstruction) || type == typeof(QueuedDoorConstruction) || type == typeof(QueuedPartRepair);
		}

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			switch (obj)
			{
				case QueuedPartConstruction qpc:
					dest.Write((byte)QueuedType.PartConstruction);
					s.Write(dest, qpc.Part);
					break;
				case QueuedDoorConstruction qdc:
					dest.Write((byte)QueuedType.DoorConstruction);
					s.Write(dest, qdc.Door);
					break;
				case QueuedPartRepair qpr:
					dest.Write((byte)QueuedType.PartRepair);
					// The part goes through the part-by-location serializer of the same serializer.
					s.Write(dest, qpr.Part);
					break;
				case null:
					dest.Write((byte)QueuedType.Null);
					break;
				default:
					throw new NotSupportedException($"Cannot serialize queued construction type {obj.GetType()}.");
			}
		}

		public bool CanRead(Type type)
		{
			return CanWrite(type);
		}

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
		{
			var queuedType = (QueuedType)source.ReadByte();
			// Null when the ship has no construction queue, or nothing is queued under the key any
			// more on the reading side.
			ConstructionManager constructionManager = SerialState.CurrentOperation.GetCustomObject<Ship>()?.OptionalConstructionManager;
			switch (queuedType)
			{
				case QueuedType.PartConstruction:
					var part = s.Read<PartInfo>(source);
					return constructionManager?.GetQueuedConstruction(part);
				case QueuedType.DoorConstruction:
					var door = s.Read<DoorInfo>(source);
					return constructionManager?.GetQueuedConstruction(door);
				case QueuedType.PartRepair:
					var repairedPart = s.Read<Part>(source);
					return repairedPart == null ? null : constructionManager?.GetQueuedRepair(repairedPart);
				case QueuedType.Null:
					return null;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
