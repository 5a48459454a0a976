/*
 * Serializes a ship by value rather than by reference. It converts the whole ship into an
 * ObjectBits node tree and writes that to the stream, and it reads a ship back from such a node.
 * This contrasts with the ID-only reference serializer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Garvetix.Ships;
using Halfling;
using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer
{
	internal class WholeShipSerializer : IBinarySerializer, IBinaryDeserializer
	{
		public bool CanWrite(Type type) => type == typeof(Ship);

		public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
	  var	node = new OBNode();
var	os = App.ObjectBitsSerializer;
			// The shared ObjectBits serializer fills the node with the ship's full state, written
			// as a Ship regardless of the declared type.
			os.Write(node, obj, typeof(Ship));

			node.WriteTo(dest);
		}

		public bool CanRead(Type type) => type == typeof(Ship);

		public object Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
	  var	node = new OBNode(source, false);
			// The ship is rebuilt from the node data and not looked up in the simulation.
			return App.ObjectBitsSerializer.Read<Ship>(node);
		}
	}
}
