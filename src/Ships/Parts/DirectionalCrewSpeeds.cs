/*
 * Stores per-direction crew speed factors for a part, read from object text either as one number
 * shared by all four directions or as a node with Left, Right, Up and Down fields. Loading rejects
 * negative factors and any mix of zero and non-zero values. GetSpeed maps a travel direction into
 * the part's own frame before choosing a factor.
 */
using Garvetix.Ships.Crew;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts;

internal struct DirectionalCrewSpeeds
{
	// IF YOU UPDATE THE FIELD LIST, UPDATE THE FIELD SERIALIZATION CODE BELOW.
	public float Left;
	public float Right;
	public float Up;
	public float Down;

	/// <summary>
	/// Checking only Left is enough because loading keeps all four factors either all zero or all
	/// non-zero.
	/// </summary>
	public readonly bool IsZero
	{
		get
		{
			return Left.Equals(0);
		}
	}

	public readonly bool IsNonZero
	{
		get
		{
			return !Left.Equals(0);
		}
	}

	[ObjectTextConstructor]
	private DirectionalCrewSpeeds(ObjectTextSerializer s, Halfling.ObjectText.IOTNode node)
	{
		if (node is Halfling.ObjectText.OTFieldNode field)
		{
			var speed = s.Read<float>(field);
			if (speed < 0)
			{
				throw new InvalidOperationException("Crew speed factor cannot be less than 0.");
			}
			Left = Right = Up = Down = speed;
		}
		else
		{
			Left = s.ReadFromPath<float>(node, "Left");
			if (Left < 0)
			{
				throw new InvalidOperationException("Crew speed factor (left) cannot be less than 0.");
			}

			Right = s.ReadFromPath<float>(node, "Right");
			if (Right < 0)
			{
				throw new InvalidOperationException("Crew speed factor (right) cannot be less than 0.");
			}

			Up = s.ReadFromPath<float>(node, "Up");
			if (Up < 0)
			{
				throw new InvalidOperationException("Crew speed factor (up) cannot be less than 0.");
			}

			Down = s.ReadFromPath<float>(node, "Down");
			if (Down < 0)
			{
				throw new InvalidOperationException("Crew speed factor (down) cannot be less than 0.");
			}

			// For example, Left 1, Right 0, Up 1, Down 1 throws here, since Right is zero while
			// Left is not.
			if (Right.Equals(0) != Left.Equals(0)
				|| Up.Equals(0) != Left.Equals(0)
				|| Down.Equals(0) != Left.Equals(0))
			{
				throw new InvalidOperationException("If one travel direction is zero, then all must be zero.");
			}
		}
	}

	public readonly float GetSpeed(TravelDirection travelDir, int partRot, bool partFlipX)
	{
		// Converts the travel direction by the part's rotation and horizontal flip, so the lookup
		// uses the part's own sides.
		travelDir = travelDir.RotateFlip(partRot, partFlipX);

		switch (travelDir)
		{
			case TravelDirection.Up:
				return Up;
			case TravelDirection.Left:
				return Left;
			case TravelDirection.Right:
				return Right;
			case TravelDirection.Down:
				return Down;
			default:
				throw new ArgumentOutOfRangeException(nameof(travelDir), travelDir, null);
		}
	}
}
