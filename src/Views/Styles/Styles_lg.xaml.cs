/*
 * Code-behind whose constructor loads the resources declared in the dictionary's markup through
 * InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace OS.OBDII.Views.Styles;
public partial class Styles_lg : ResourceDictionary
{
    public Styles_lg()
    {
        InitializeComponent();
    }
}
