/*
 * Builds the data grid for a control template, pointing its title, empty message and rows at the
 * templated parent's binding context.
 */
namespace OS.OBDII.Views
{
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Storage;
    using OS.OBDII.Controls;
    using OS.OBDII.Models;
    using OS.OBDII.ViewModels;

    public partial class UserPIDSPage : ContentPage
    {
        private static UserPIDsDataGrid CreatePIDsGridTemplateContent()
        {
            var pidsGrid = new UserPIDsDataGrid();
            // Makes the grid its own binding context, so plain bindings inside it resolve against
            // the grid, not inherited data.
            pidsGrid.SetBinding(BindableObject.BindingContextProperty,
                new Binding(".", source: RelativeBindingSource.Self));
            pidsGrid.SetValue(Microsoft.Maui.Controls.Layout.PaddingProperty, new Thickness(0d));
            // Template bindings resolve against the templated parent, so each "BindingContext."
            // path reads from that parent's context.
            pidsGrid.SetBinding(UserPIDsDataGrid.EmptyGridStringProperty,
                new TemplateBinding("BindingContext.EmptyGridMessage"));
            pidsGrid.SetBinding(UserPIDsDataGrid.MonitorTitleProperty,
                new TemplateBinding("BindingContext.MonitorGridTitle"));
            pidsGrid.SetBinding(UserPIDsDataGrid.ItemsSourceProperty,
                new TemplateBinding("BindingContext.SelectedPIDS"));
            return pidsGrid;
        }
    }
}
