using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System.Threading;

namespace Garvetix.Generators.Textures {
	/// <summary>
	/// An abstract parent class for all types of texture supported by
	/// this generator's rule set.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[EditorInstantiateSubclasses]
	internal abstract partial class TextureLayer {

		/// <summary>
		/// Every property is optional, so a rules file only needs to list the values it changes
		/// from the defaults shown.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public string? Name { get; set; } = "";
		[Serialize(Optional = true)]
		[Editable]
		public bool Enabled { get; set; } = true;

		[Serialize(Optional = true)]
		[Editable]
		[Ranged(0, 1, HasSlider = true)]
		public float Opacity { get; set; } = 1f;
		[Serialize(Optional = true)]
		[Editable]
		public Color ColorScale { get; set; } = Color.White;

		[Serialize(Optional = true)]
		[Editable]
		public TextureLayerBlendMode BlendMode { get; set; }

		/// <summary>
		/// These two flags let a layer paint a clipping mask for later layers, or be limited by
		/// one. Turning off WriteTexture lets a layer shape the mask without changing any pixels.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public bool ReadClippingMask { get; set; }
		[Serialize(Optional = true)]
		[Editable]
		public bool WriteClippingMask { get; set; }
		[Serialize(Optional = true)]
		[Editable]
		public bool WriteTexture { get; set; } = true;

		protected TextureLayer() : base() { }

		/// <summary>Takes in a <see cref="TextureData"/> and edits the pixels
		/// of it to apply this texture layer onto it.</summary>
		/// <param name="td">The texture data to modify.</param>
		/// <param name="clippingMask">An optional clipping mask that determines
		/// whether or not this texture layer is active at any position.</param>
		/// <param name="seed">The seed of this operation. This seed is shared by all layers of the
		/// texture being generated.</param>
		/// <param name="cancellationToken">An optional cancellation token, for cancelling the operation.</param>
		/// <param name="multiThreaded">Whether to run multiple tasks at once or only 1 at a time.</param>
		public abstract void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multiThreaded, IDictionary<string, Fast2DArray<float>>? heightmaps = null);

		/// <summary>
		/// Used as the display label. Both a null Name and the default empty Name fall back to the
		/// type name.
		/// </summary>
		public override string ToString() {
			if (string.IsNullOrEmpty(Name))
				return GetType().Name;
			return Name;
		}
	}

}
