/*
 * Rebuilds the part's colour from its sources each time one changes. RGB and alpha are folded
 * separately, each with the mode its rules pick. Either may then be inverted, and the result goes
 * to Color in one assignment.
 */
namespace Garvetix.Ships.Parts.Graphics
{
    using Garvetix.Ships.Parts.Logic;
    using Halfling;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using System;

    internal partial class PartMultiColor
    {
        /// <summary>
        /// Folds every source into one colour: the RGB by RGBMode and the alpha by AMode, each
        /// then inverted if its rules ask. With no sources each mode gives its seed (Add 0,
        /// Multiply 1, Min +∞, Max −∞), as PartMultiValue does.
        /// </summary>
        private void OnColorChanged(object? sender, EventArgs? e)
        {
            // Min and Max compare each channel on its own, so the result may match no single
            // source: Min of (1, 0, 0.5) and (0.2, 1, 0.5) gives (0.2, 0, 0.5).
            Vector3 rgb = this.Rules.RGBMode switch
            {
                MultiValueMode.Add => CombineRGB(Vector3.Zero, (c1, c2) => c1 + c2),
                MultiValueMode.Multiply => CombineRGB(new Vector3(1f, 1f, 1f), (c1, c2) => c1 * c2),
                MultiValueMode.Min => CombineRGB(new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
                    (c1, c2) => new Vector3(Mathx.Min(c1.X, c2.X), Mathx.Min(c1.Y, c2.Y), Mathx.Min(c1.Z, c2.Z))),
                MultiValueMode.Max => CombineRGB(new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity),
                    (c1, c2) => new Vector3(Mathx.Max(c1.X, c2.X), Mathx.Max(c1.Y, c2.Y), Mathx.Max(c1.Z, c2.Z))),
                _ => throw new ArgumentOutOfRangeException(),
            };
            // Alpha has its own mode, so RGB can multiply while alpha takes the largest source.
            float a = this.Rules.AMode switch
            {
                MultiValueMode.Add => CombineAlpha(0f, (v1, v2) => v1 + v2),
                MultiValueMode.Multiply => CombineAlpha(1f, (v1, v2) => v1 * v2),
                MultiValueMode.Min => CombineAlpha(float.PositiveInfinity, Mathx.Min),
                MultiValueMode.Max => CombineAlpha(float.NegativeInfinity, Mathx.Max),
                _ => throw new ArgumentOutOfRangeException(),
            };

            if (this.Rules.InvertRGB)
            {
                // An RGB of (0.2, 1, 0) becomes (0.8, 0, 1).
                rgb = new Vector3(1f, 1f, 1f) - rgb;
            }
            if (this.Rules.InvertA)
            {
                a = 1f - a;
            }

            // Color is set only after both inversions.
            this.Color = new Color(rgb.X, rgb.Y, rgb.Z, a);
        }
    }
}
