/*
 * Reads and writes dictionaries whose key type is built from ID<>, storing each entry as a named
 * child of a group node. The child's name is the key's ToString() result. Each entry point first
 * checks the node. Anything other than an OTGroupNode is handed to a shared generic dictionary
 * serializer through a generic reader or writer. For group nodes, reading builds each key by
 * passing the child name to the key type's constructor. It publishes that key as a "Key" custom
 * object on a per-child serial state, then reads the value from the child path and adds it by
 * reflection. Writing first prunes children whose keys are gone, then writes every entry back
 * under its key's path.
 */
using System.Collections;
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Data {
	/// <summary>
	/// Dictionary serializer for dictionaries keyed by IDs.
	/// </summary>
	[DefaultSerializer(Order = -1)]
	public class IDDictionarySerializer : IObjectTextSerializer, IObjectTextDeserializer, IObjectTextContentDeserializer {
		/// <summary>
		/// Fetched once and shared by Read, ReadContent and Write for any node that is not a group
		/// node.
		/// </summary>
		private static readonly GenericDictionarySerializer s_genericSerializer = SerializerCache.Get<GenericDictionarySerializer>();

		// Reading ---------------------------------------

		public bool CanRead(Type type) {
			// Only closed Dictionary<,> or IDictionary<,> types whose first argument is a closed
			// ID<> type pass. For example, Dictionary<ID<ShipAIRules>, ShipAIRules> passes, while
			// Dictionary<string, BuffType> does not.
			return type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition
				&& (type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
					|| type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				&& type.GetGenericArguments()[0].IsGenericType
				&& type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
		}

		public object? Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
			if (node is not OTGroupNode groupNode) {
				GenericSerialReader reader = s.CreateGenericSerialReader(node);
				return s_genericSerializer.Read(reader, type, progressTracker, member);
			}

			bool wantsParallel = false;
			// Parallel reading is chosen only when the member carries a ParallelDeserialize
			// attribute that applies to this serializer's runtime type.
			if (member?.GetCustomAttribute<ParallelDeserializeAttribute>() is { } parallelAttr
				&& parallelAttr.AppliesToSerializer(s.GetType())) {
				wantsParallel = true;
				progressTracker = null; // doesn't work for parallel
			}

			Type[] genericArgs = type.GetGenericArguments();
			// An interface cannot be instantiated, so IDictionary<K,V> is swapped for
			// Dictionary<K,V> built from the same arguments, and that is what gets returned.
			if (type.GetGenericTypeDefinition() == typeof(IDictionary<,>)) {
				type = typeof(Dictionary<,>).MakeGenericType(genericArgs);
			}
			Type keyType = genericArgs[0];
			Type valueType = genericArgs[1];

			ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes)!;
			object ret = ctor.Invoke([]);

			// Add is resolved by its exact key and value parameter types, so it binds to
			// Dictionary<K,V>.Add(K,V).
			MethodInfo addMethod = type.GetMethod("Add", [keyType, valueType])!;

			// The sub-operation is sized by the child count, and each child then advances progress
			// by one.
			using var _ = progressTracker?.BeginSubOperation(groupNode.Count);

			// Both loops below use this routine. It sets "Key" on whatever operation is current,
			// which the loops begin per child. The lock serializes Add when children run on
			// several threads at once. If two children yield equal keys, Dictionary.Add throws.
			void DeserializeChild(IOTGroupedNode childNode) {
				object key = Activator.CreateInstance(keyType, childNode.Name)!;
				SerialState.CurrentOperation.SetCustomObject("Key", key);
				object val = s.ReadFromPath(node, childNode.Name, valueType, flags: default, null, member);
				lock (ret)
					addMethod.Invoke(ret, [key, val]);
				progressTracker?.IncreaseProgress();
			}

			if (wantsParallel) {
				// The caller's state is captured here so each worker can begin its own operation
				// from it. The sequential loop passes null instead.
				SerialState parentState = SerialState.CurrentOperation;
				Parallel.ForEach(groupNode, childNode => {
					using var _2 = SerialState.BeginOperation(parentState);
					DeserializeChild(childNode);
				});
			} else {
				foreach (IOTGroupedNode childNode in groupNode) {
					// The operation is disposed after each child, so the "Key" set for one entry
					// lasts only for that entry's read.
					using var child = SerialState.BeginOperation(null);
					DeserializeChild(childNode);
				}
			}

			return ret;
		}

		// Reading content ---------------------------------------

		public bool CanReadContent(Type type) {
			// This matches CanRead but also accepts TempDictionary<,>, since content reading fills
			// an instance that already exists and never constructs one.
			return type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition
				&& (type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
					|| type.GetGenericTypeDefinition() == typeof(TempDictionary<,>)
					|| type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				&& type.GetGenericArguments()[0].IsGenericType
				&& type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
		}

		public void ReadContent(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
			if (node is not OTGroupNode groupNode) {
				GenericSerialReader reader = s.CreateGenericSerialReader(node);
				s_genericSerializer.ReadContent(reader, obj, type, progressTracker, member);
				return;
			}

			Type[] genericArgs = type.GetGenericArguments();
			Type keyType = genericArgs[0];
			Type valueType = genericArgs[1];

			// Add is looked up on the type exactly as given, because this path creates no new
			// instance.
			MethodInfo addMethod = type.GetMethod("Add", [keyType, valueType])!;

			using var _ = progressTracker?.BeginSubOperation(groupNode.Count);

			// Clearing first means entries absent from the node do not survive, and keys being
			// read again do not collide in Add.
			type.InvokeMember("Clear", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, obj, null);
			foreach (IOTGroupedNode childNode in groupNode) {
				object key = Activator.CreateInstance(keyType, childNode.Name)!;
				// This path is sequential, so "Key" is set directly on the new state and Add runs
				// without a lock.
				using (SerialState state = SerialState.BeginOperation(null)) {
					state.SetCustomObject("Key", key);
					object val = s.ReadFromPath(node, childNode.Name, valueType, default, null, member);
					addMethod.Invoke(obj, [key, val]);
				}
				progressTracker?.IncreaseProgress();
			}
		}

		// Writing ---------------------------------------

		public bool CanWrite(Type type) {
			return type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition
				&& (type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
					|| type.GetGenericTypeDefinition() == typeof(TempDictionary<,>)
					|| type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				&& type.GetGenericArguments()[0].IsGenericType
				&& type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
		}

		public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
			if (node is not OTGroupNode groupNode) {
				GenericSerialWriter writer = s.CreateGenericSerialWriter(node);
				s_genericSerializer.Write(writer, obj, type, progressTracker, member);
				return;
			}

			Type[] genericArgs = type.GetGenericArguments();
			Type keyType = genericArgs[0];
			List<IOTNode> childrenToRemove = [];

			// Need to remove any children that don't exist anymore.
			MethodInfo containsKeyMethod = type.GetMethod("ContainsKey", [keyType])!;
			// Each local child name is turned into a key the same way reading does, and names
			// whose key the dictionary lacks are collected. Removal happens in a second loop so
			// the children collection is not changed while it is being enumerated.
			foreach (IOTNode childNode in groupNode.LocalChildren) {
				object key = Activator.CreateInstance(keyType, childNode.Name)!;
				if (!(bool)containsKeyMethod.Invoke(obj, [key])!)
					childrenToRemove.Add(childNode);
			}
			foreach (IOTNode childNode in childrenToRemove) {
				((OTChildCollection)groupNode.LocalChildren).Remove(childNode);
			}

			// Entries are enumerated as plain objects, so Key and Value are read through reflected
			// KeyValuePair<K,V> properties.
			Type keyValuePairType = typeof(KeyValuePair<,>).MakeGenericType(genericArgs);
			PropertyInfo keyProperty = keyValuePairType.GetProperty("Key")!;
			PropertyInfo valueProperty = keyValuePairType.GetProperty("Value")!;

			var enumerable = (IEnumerable)obj;
			// For an IDictionary<,> type, GetProperty does not search inherited interfaces, so
			// Count falls back to ICollection<KeyValuePair<K,V>>.Count.
			int count = (int)(type.GetProperty("Count") ?? typeof(ICollection<>).MakeGenericType(keyValuePairType).GetProperty("Count"))!.GetValue(obj, null)!;

			using var _ = progressTracker?.BeginSubOperation(count);
			foreach (object keyValuePair in enumerable) {
				// Reading rebuilds keys from this string, so a key's ToString() and its string
				// constructor must round-trip.
				string path = keyProperty.GetValue(keyValuePair)!.ToString()!;
				object val = valueProperty.GetValue(keyValuePair)!;
				// Values are written with the declared value type V, not with each value's runtime
				// type.
				s.WriteToPath(groupNode, path, val, valueProperty.PropertyType, default, null, member);
				progressTracker?.IncreaseProgress();
			}
		}
	}
}
