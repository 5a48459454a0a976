/*
 * Base for height map layers: subclasses compute a raw height per cell and hand it to ApplyValue.
 * ApplyValue scales the height, combines it with the current cell by BlendMode, and blends the
 * result back in by an opacity that also depends on the height already in the cell.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Threading;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	[EditorInstantiateSubclasses]
	internal abstract class HeightMapLayer
	{
		[Serialize(Optional = true)]
		[Editable(MultiLine = false)]
		public string Name { get; set; } = "";

		[Serialize(Optional = true)]
		[Editable]
		public bool Enabled { get; set; } = true;

		[Serialize(Optional = true)]
		[Editable]
		public HeightMapLayerBlendMode BlendMode { get; set; }

		[Serialize(Optional = true)]
		[Editable]
		[Ranged(0.0d, 1.0d, HasSlider = true)]
		public float Opacity { get; set; } = 1.0f;

		[Serialize(Optional = true)]
		[Editable]
		public float HeightScale { get; set; } = 1.0f;

		[Serialize(Optional = true)]
		[Editable]
		public Range<float> OpacityInRange = (Range<float>)float.MinValue;

		[Serialize(Optional = true)]
		[Editable]
		public Range<float> OpacityOutRange = (Range<float>)float.MaxValue;

		protected HeightMapLayer() { }

		public abstract void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded);

		public override string ToString()
		{
			// Unlike the generator, a name made only of whitespace is returned as is.
			if (string.IsNullOrEmpty(Name))
			{
				return GetType().Name;
			}
			else
			{
				return Name;
			}
		}

		protected void ApplyValue(float h, Fast2DArray<float> heightmap, int x, int y)
		{
			h *= HeightScale;

			float original = heightmap[x, y];
			float final;

			// A value outside the listed cases, such as an out-of-range cast, throws before
			// anything is written.
			switch (BlendMode)
			{
				case HeightMapLayerBlendMode.Add:
					final = original + h;
					break;
				case HeightMapLayerBlendMode.Subtract:
					final = original - h;
					break;
				case HeightMapLayerBlendMode.Multiply:
					final = original * h;
					break;
				case HeightMapLayerBlendMode.Replace:
					final = h;
					break;
				case HeightMapLayerBlendMode.Min:
					final = Mathx.Min(original, h);
					break;
				case HeightMapLayerBlendMode.Max:
					final = Mathx.Max(original, h);
					break;
				default:
					throw new NotSupportedException($"Unknown heightmap BlendMode '{BlendMode}'.");
			}

			// Strength is Opacity times the original height's position within OpacityInRange times
			// one minus its position within OpacityOutRange. For example, original 2, h 0.5,
			// HeightScale 2 and Add give final 3; with Opacity 0.5 and both range factors at 1,
			// the cell becomes 2.5.
			float lerpValue = Opacity;

			lerpValue *= Mathx.InverseLerp(OpacityInRange, original);
			lerpValue *= (1.0f - Mathx.InverseLerp(OpacityOutRange, original));

			final = Mathx.Lerp(original, final, lerpValue);

			heightmap[x, y] = final;
		}
	}
}
