using Halfling.Graphics;
using Halfling.Performance;

namespace Garvetix.Generators.Textures {
	internal abstract partial class TextureLayer {

		/// <summary>
		/// Draws one pixel of this layer at (x, y): the colour, scaled by ColorScale, is blended
		/// into the texture by BlendMode with a weight of Opacity times the colour's alpha. With
		/// ReadClippingMask the weight is also scaled by the clipping mask at the pixel, so the
		/// layer only draws where an earlier layer painted the mask; with WriteClippingMask the
		/// layer paints the mask with its weight. WriteTexture off leaves the pixels as they are.
		/// </summary>
		protected void ApplyColor(Color color, TextureData td, UnmanagedFast2DArray<byte> clippingMask, int x, int y) {
			Color src = color * ColorScale;
			float weight = Opacity;
			if (BlendMode != TextureLayerBlendMode.Replace)
				weight *= src.A;
			if (ReadClippingMask)
				weight *= clippingMask[x, y] / 255f;
			if (weight <= 0)
				return;

			if (WriteClippingMask) {
				byte maskValue = (byte)(weight >= 1 ? 255 : weight * 255);
				if (maskValue > clippingMask[x, y])
					clippingMask[x, y] = maskValue;
			}

			if (WriteTexture) {
				Color dst = (Color)td[x, y, 0];
				Color result;
				switch (BlendMode) {
					// Replace takes the colour's alpha too, where Normal keeps the alpha of what
					// is under it.
					case TextureLayerBlendMode.Replace:
						result = Color.Lerp(dst, src, weight);
						break;
					default:
						result = Color.Lerp(dst, new Color(src.R, src.G, src.B, dst.A), weight);
						break;
				}
				td[x, y, 0] = (IntColor)result;
			}
		}

		protected void ApplyColor(IntColor color, TextureData td, UnmanagedFast2DArray<byte> clippingMask, int x, int y)
			=> ApplyColor((Color)color, td, clippingMask, x, y);
	}
}
