using Garvetix.Ships;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Multiplayer;

/// <summary>
/// Represents a value that includes both displayed (local only) and confirmed (synchronized) states.
/// </summary>
[DisableNullSerialization]
internal struct MPValue<T> : IEquatable<MPValue<T>>, IGenericSerializable
{
	/// <summary>
	/// The locally - only state, including all inputs the user has done since the last confirmed input.
	/// </summary>
	public T Displayed;

	/// <summary>
	/// The synchronized state, not including local changes made by the user since the last confirmed input.
	/// </summary>
	public T Confirmed;

	/// <summary>
	/// Both states start equal, so the value has no pending local change.
	/// </summary>
	public MPValue(T value)
	{
		Displayed = value;
		Confirmed = value;
	}

	public MPValue(T displayed, T confirmed)
	{
		Displayed = displayed;
		Confirmed = confirmed;
	}

	/// <summary>
	/// Only the confirmed value is read, and displayed is reset to it, because local predictions
	/// are never serialized.
	/// </summary>
	[GenericConstructor]
	private MPValue(GenericSerialReader reader, System.Reflection.MemberInfo? member)
	{
		if (reader is null)
		{
			throw new ArgumentNullException(nameof(reader));
		}
		Confirmed = reader.Read<T>();
		Displayed = Confirmed;
	}

	/// <summary>
	/// Deconstructor for the MPValue type, allowing direct decomposition into its displayed and confirmed components.
	/// </summary>
	/// <param name="displayed">The locally-only state, including all inputs the user has done since the last confirmed input.</param>
	/// <param name="confirmed">The synchronized state, not including local changes made by the user since the last confirmed input.</param>
	public readonly void Deconstruct(out T displayed, out T confirmed)
	{
		displayed = Displayed;
		confirmed = Confirmed;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public readonly T GetValue(MPValueType type)
	{
		return type switch
		{
			MPValueType.Displayed => Displayed,
			MPValueType.Confirmed => Confirmed,
			_ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
		};
	}

	/// <summary>
	/// Equality compares both states, so two values with the same confirmed state but different
	/// displayed states are not equal.
	/// </summary>
	public bool Equals(MPValue<T> other)
	{
		return EqualityComparer<T>.Default.Equals(Displayed, other.Displayed) && EqualityComparer<T>.Default.Equals(Confirmed, other.Confirmed);
	}

	public override bool Equals(object? obj)
	{
		return obj is MPValue<T> other && Equals(other);
	}

	public override int GetHashCode() => HashCode.Combine(Displayed, Confirmed);

	public override string ToString() => $"{nameof(Displayed)}: {Displayed}, {nameof(Confirmed)}: {Confirmed}";

	readonly void IGenericSerializable.WriteTo(GenericSerialWriter writer, Halfling.Serialization.ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		// Only the confirmed state is written, keeping the serialized data identical across peers.
		writer.Write(Confirmed);
	}

	public static bool operator ==(MPValue<T> left, MPValue<T> right) => left.Equals(right);
	public static bool operator !=(MPValue<T> left, MPValue<T> right) => !left.Equals(right);

}
