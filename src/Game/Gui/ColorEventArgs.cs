/*
 * Carries a color change's starting and resulting colors; handlers may replace the starting color.
 */
using System;
using Halfling.Graphics;

namespace Garvetix.Game.Gui;

class ColorEventArgs : EventArgs
{
    public Color InitColor { get; set; }
    public Color NewColor { get; }

    public ColorEventArgs(Color initColor, Color newColor)
    {
        InitColor = initColor;
        NewColor = newColor;
    }
}
