/*
 * Resource dictionary code-behind; the constructor fills it from its paired XAML markup via
 * InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace OS.OBDII.Views.Styles
{
    public partial class Styles_sm : ResourceDictionary
    {
        public Styles_sm()
        {
            InitializeComponent();
        }
    }
}
