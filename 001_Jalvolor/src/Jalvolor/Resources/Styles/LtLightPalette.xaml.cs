/*
 * Code-behind for the light color palette resource dictionary; the constructor loads its XAML.
 */
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Jalvolor.Resources.Styles;

public partial class LtLightPalette : ResourceDictionary
{
    public LtLightPalette()
    {
        InitializeComponent();
    }
}
