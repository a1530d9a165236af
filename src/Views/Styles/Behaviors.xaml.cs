/*
 * A MAUI resource dictionary whose entries come from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace OS.OBDII.Views.Styles;

public partial class Behaviors : global::Microsoft.Maui.Controls.ResourceDictionary
{
    public Behaviors()
    {
        // Without this call the dictionary stays empty.
        InitializeComponent();
    }
}
