/*
 * A pooled, reference-counted checksum of simulation state for one tick, input tick, phase and
 * bucket; two records are equal only when all five serialized fields match. AddHash folds values
 * into Hash and, when recording is on, also writes each raw value to an internal buffer that
 * GetHashRecordingBytes returns for diagnosing a mismatch. Instances come from ObjectPool through
 * Alloc, which sets the reference count to 1; Destroy clears fields and buffer for reuse.
 */
using System;
using System.IO;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.Multiplayer
{
	/// <summary>
	/// Only members marked Serialize are written, so the recording buffer and validator never
	/// travel.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class IntegrityHash : ReferenceCounted, IEquatable<IntegrityHash>
	{
		//Serialized.
		[Serialize] public int Tick { get; private set; }
		[Serialize] public int InputTick { get; private set; }
		[Serialize] public IntegrityHashPhase Phase { get; private set; }
		[Serialize] public int Bucket { get; private set; }
		[Serialize] public int Hash { get; private set; }

		private readonly MemoryStream _ms;
		private readonly BinaryWriter _writer;
		private bool _recordHashes;
		private IntegrityHashValidator _validator;

		static IntegrityHash()
		{
			// The pool creates new instances through the protected constructor.
			ObjectPool<IntegrityHash>.Allocator = () => new IntegrityHash();
		}

		protected IntegrityHash()
		{
			_ms = new MemoryStream();
			_writer = new BinaryWriter(_ms);
			Hash = 17;
		}

		public static IntegrityHash Alloc()
		{
			IntegrityHash hash = ObjectPool<IntegrityHash>.Alloc();
			hash._refCount = 1;
			return hash;
		}

		public static IntegrityHash Alloc(int tick, int inputTick, IntegrityHashPhase phase, int bucket, bool recordHashes, IntegrityHashValidator validator)
		{
			IntegrityHash hash = Alloc();
			hash.Initialize(tick, inputTick, phase, bucket, recordHashes, validator);
			return hash;
		}

		/// <summary>
		/// Deserialized hashes also come from the pool with a count of 1 and an empty recording
		/// buffer.
		/// </summary>
		[GenericConstructor]
		private static IntegrityHash ReadFrom(GenericSerialReader reader)
		{
			IntegrityHash hash = Alloc();
			reader.ReadContent(hash);
			return hash;
		}


		public void AddHash(int hash)
		{
			// From 0, adding 5 then 7 gives 5, then 5 * 23 + 7 = 122; order of additions changes
			// the result.
			Hash = Hash * 23 + hash;
			if (_recordHashes)
			{
				_writer.Write(hash);
			}
		}

		public override string ToString()
		{
			string bucketName = Phase == IntegrityHashPhase.FixedUpdate ? FixedUpdateBuckets.GetBucketName(Bucket) : "";
			return $"{GetType().Name}\n\tTick: {Tick}\n\tInput Tick: {InputTick}\n\tPhase: {Phase}\n\tBucket: {bucketName} ({Bucket})\n\tHash: {Hash}";
		}

		#region IEquatable, GetHashCode

		public bool Equals(IntegrityHash other)
		{
			if (other == null) return false;
			if (this == other) return true;
			return Tick == other.Tick && InputTick == other.InputTick && Phase == other.Phase && Bucket == other.Bucket && Hash == other.Hash;
		}

		public override bool Equals(object obj)
		{
			IntegrityHash hash = obj as IntegrityHash;
			return hash != null && Equals(hash);
		}

		public override int GetHashCode()
		{
			// Mixes the same five fields that Equals compares, letting overflow wrap.
			unchecked
			{
				int hashCode = Tick;
				hashCode = (hashCode * 397) ^ InputTick;
				hashCode = (hashCode * 397) ^ (int)Phase;
				hashCode = (hashCode * 397) ^ Bucket;
				hashCode = (hashCode * 397) ^ Hash;
				return hashCode;
			}
		}

		#endregion

		public byte[] GetHashRecordingBytes()
		{
			return _ms.ToArray();
		}

		protected void Initialize(int tick, int inputTick, IntegrityHashPhase phase, int bucket, bool recordHashes, IntegrityHashValidator validator)
		{
			Tick = tick;
			InputTick = inputTick;
			Phase = phase;
			Bucket = bucket;
			Hash = 0;
			_recordHashes = recordHashes;
			_ms.Position = 0;
			// Emptying the buffer keeps recorded values from a previous use out of this one.
			_ms.SetLength(0);
			_validator = validator;
		}

		protected override void Destroy()
		{
			Tick = 0;
			InputTick = 0;
			Phase = IntegrityHashPhase.None;
			Bucket = 0;
			Hash = 0;
			_recordHashes = false;
			_ms.Position = 0;
			_ms.SetLength(0);
			_validator = null;
		}
	}
}
