/*
 * Supplies a DataTemplate whose factory builds a new LivePlotsGrid each time the template is
 * instantiated. It hooks LivePlotsGrid_BindingContextChanged and ties the grid's plot height,
 * empty message, title and items to the templated parent's binding context.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using OS.OBDII.Controls;

namespace OS.OBDII.Views
{
    public partial class UserPIDSPage : ContentPage
    {
        private DataTemplate CreateLivePlotsGridTemplate()
        {
            return new DataTemplate(() =>
            {
                var plotsGrid = new LivePlotsGrid();
                // Subscribed before the binding below, so any context change that binding causes
                // reaches the handler.
                plotsGrid.BindingContextChanged += LivePlotsGrid_BindingContextChanged;
                plotsGrid.SetBinding(BindableObject.BindingContextProperty, new Binding(".", source: RelativeBindingSource.Self));
                plotsGrid.Padding = new Thickness(0);
#pragma warning disable CS0618
                // TemplateBinding paths resolve against the templated parent, so its
                // BindingContext must expose all four properties.
                plotsGrid.SetBinding(LivePlotsGrid.PlotHeightProperty, new TemplateBinding("BindingContext.PlotHeight"));
                plotsGrid.SetBinding(LivePlotsGrid.EmptyGridStringProperty, new TemplateBinding("BindingContext.EmptyGridMessage"));
                plotsGrid.SetBinding(LivePlotsGrid.MonitorTitleProperty, new TemplateBinding("BindingContext.MonitorGridTitle"));
                plotsGrid.SetBinding(LivePlotsGrid.ItemsSourceProperty, new TemplateBinding("BindingContext.PlotData"));
#pragma warning restore CS0618
                return plotsGrid;
            });
        }
    }
}
