using Halfling.Geometry;
using Halfling.Graphics;
using Halfling;

namespace Garvetix.Ships.Commands;

internal abstract partial class CommandWidget
{
    /// <summary>
    /// Draws the sprite of the widget's state over its rect, tinted by its colour factor.
    /// </summary>
    public void Draw(float pixelToWorldScale, Vector2 origin)
    {
        var sprite = GetSprite();
        if (sprite == null)
            return;

        var rect = GetRect(sprite.Size, pixelToWorldScale, origin);
        App.Graphics.SetToMaterial(sprite);
        App.Graphics.Draw(new Quad(rect.Corner1, rect.Corner2, rect.Corner4, rect.Corner3, GetColorFactor()));
    }

    /// <summary>
    /// The world rect of a sprite of the given pixel size: kept at its pixel size on screen (but
    /// no larger than Rules.MaxWorldSize, or Rules.MaxShipRelativeSize times the ship's size,
    /// where those are set), turned to the widget's rotation and centred on its location moved
    /// by Rules.PixelOffset.
    /// </summary>
    private RotRect GetRect(Vector2 spriteSize, float pixelToWorldScale, Vector2 origin)
    {
        var size = spriteSize * pixelToWorldScale;
        if (Rules.MaxWorldSize.X > 0) size.X = Mathx.Min(size.X, Rules.MaxWorldSize.X);
        if (Rules.MaxWorldSize.Y > 0) size.Y = Mathx.Min(size.Y, Rules.MaxWorldSize.Y);
        float shipSize = Command.Ship.WorldBoundingRadius * 2;
        if (Rules.MaxShipRelativeSize.X > 0) size.X = Mathx.Min(size.X, Rules.MaxShipRelativeSize.X * shipSize);
        if (Rules.MaxShipRelativeSize.Y > 0) size.Y = Mathx.Min(size.Y, Rules.MaxShipRelativeSize.Y * shipSize);

        var rotation = GetWorldRotation(origin);
        var center = GetWorldLocation(origin) + (Rules.PixelOffset * pixelToWorldScale).RotateAroundOrigin(rotation.Radians);
        return RotRect.CenteredOn(center, size, rotation);
    }
}
