/*
 * Builds list controls on a shared base that stacks a header, an empty-state label and a rows
 * layout. BindableLayout fills the rows with one view per item, made by the subclass's CreateRow,
 * and the empty label shows only while ItemsSource is null or has no items. Setting ItemsSource
 * moves the collection-change subscription from the old collection to the new one, so added or
 * removed items also update the empty label. The subclasses differ in what a row shows, and some
 * add header content or events: selectable PIDs, live values, plots and readiness monitors.
 */
using System.Collections;
using System.Collections.Specialized;
using OS.OBDII.Models;
using OxyPlot.Maui.Skia;

namespace OS.OBDII.Controls
{
    /// <summary>
    /// A titled list: its title, a row for each item of ItemsSource, and EmptyGridString while
    /// there are none.
    /// </summary>
    public abstract class DataGridBase : VerticalStackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(DataGridBase), null, propertyChanged: OnItemsSourceChanged);
        public static readonly BindableProperty EmptyGridStringProperty = BindableProperty.Create(nameof(EmptyGridString), typeof(string), typeof(DataGridBase), string.Empty);
        /// <summary>
        /// The title shows only when MonitorTitle is non-empty. It starts hidden because the
        /// default is empty, and no change fires for a default value.
        /// </summary>
        public static readonly BindableProperty MonitorTitleProperty = BindableProperty.Create(nameof(MonitorTitle), typeof(string), typeof(DataGridBase), string.Empty,
            propertyChanged: (grid, oldValue, newValue) => ((DataGridBase)grid).title.IsVisible = !string.IsNullOrEmpty(newValue as string));

        /// <summary>
        /// Protected so subclasses can add header content; ReadinessTestsGrid adds its DTC count
        /// here.
        /// </summary>
        protected readonly VerticalStackLayout Header = new VerticalStackLayout();
        protected readonly VerticalStackLayout Rows = new VerticalStackLayout();
        private readonly Label emptyLabel = new Label();
        private readonly Label title = new Label { FontAttributes = FontAttributes.Bold, IsVisible = false };

        protected DataGridBase()
        {
            // The bindings use source: this so they follow the grid's own properties rather than
            // its BindingContext.
            title.SetBinding(Label.TextProperty, new Binding(nameof(MonitorTitle), source: this));
            Header.Children.Add(title);
            emptyLabel.SetBinding(Label.TextProperty, new Binding(nameof(EmptyGridString), source: this));
            Children.Add(Header);
            Children.Add(emptyLabel);
            Children.Add(Rows);
            // CreateRow is only wrapped here. It is called once per item when BindableLayout
            // builds the rows, and that row's BindingContext becomes the item.
            BindableLayout.SetItemTemplate(Rows, new DataTemplate(CreateRow));
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string EmptyGridString { get => (string)GetValue(EmptyGridStringProperty); set => SetValue(EmptyGridStringProperty, value); }
        public string MonitorTitle { get => (string)GetValue(MonitorTitleProperty); set => SetValue(MonitorTitleProperty, value); }

        /// <summary>
        /// The view of one item; its BindingContext is the item.
        /// </summary>
        protected abstract View CreateRow();

        /// <summary>
        /// A collection that raises no change events still fills the rows, but the empty label is
        /// then updated only when ItemsSource itself is replaced.
        /// </summary>
        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var grid = (DataGridBase)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= grid.OnItemsChanged;
            if (newValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += grid.OnItemsChanged;
            BindableLayout.SetItemsSource(grid.Rows, (IEnumerable)newValue);
            // Called with null arguments to set the empty label for the new source at once, for
            // example to show it when an empty list is assigned.
            grid.OnItemsChanged(null, null);
        }

        /// <summary>
        /// Any stops after the first item, so the check doesn't walk the whole collection; Cast
        /// lets the non-generic IEnumerable use it.
        /// </summary>
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
            => emptyLabel.IsVisible = ItemsSource == null || !ItemsSource.Cast<object>().Any();
    }

    /// <summary>
    /// The PIDs to choose from: a row per PID with its selection box. A tap on a row toggles it;
    /// pressing and holding raises LongPressEvent.
    /// </summary>
    public class LiveDataSelectionGrid : DataGridBase
    {
        /// <summary>
        /// TwoWay, so a selection made by a tap also writes back to the bound view-model property.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(LiveDataSelectionGrid), null, BindingMode.TwoWay);
        /// <summary>
        /// With the default None, a tap still toggles IsSelected but leaves SelectedItem unchanged.
        /// </summary>
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(LiveDataSelectionGrid), SelectionMode.None);

        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }

        public event EventHandler<ItemTappedEventArgs> LongPressEvent;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<PointerEventArgs> PointerMoved;

        /// <summary>
        /// Each row is a CheckBox bound to IsSelected beside the Description. A tap anywhere on the
        /// row goes to OnItemTapped, and pointer moves are forwarded with the row as sender.
        /// </summary>
        protected override View CreateRow()
        {
            var check = new CheckBox();
            check.SetBinding(CheckBox.IsCheckedProperty, nameof(IPid.IsSelected));
            var label = new Label { VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, nameof(IPid.Description));
            var row = new HorizontalStackLayout { check, label };
            var tap = new TapGestureRecognizer();
            // The row's BindingContext is read when the tap happens, because BindableLayout sets
            // it only after CreateRow returns.
            tap.Tapped += (s, e) => OnItemTapped(row.BindingContext);
            row.GestureRecognizers.Add(tap);
            var pointer = new PointerGestureRecognizer();
            pointer.PointerMoved += (s, e) => PointerMoved?.Invoke(row, e);
            row.GestureRecognizers.Add(pointer);
            return row;
        }

        /// <summary>
        /// Toggling IsSelected updates the row's CheckBox through its binding. The event's index is
        /// the item's position in a fresh list copy of ItemsSource, or -1 when ItemsSource is null
        /// or doesn't contain the item.
        /// </summary>
        public void OnItemTapped(object item)
        {
            if (item is IPid pid)
                pid.IsSelected = !pid.IsSelected;
            if (SelectionMode != SelectionMode.None)
                SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, ItemsSource?.Cast<object>().ToList().IndexOf(item) ?? -1));
        }

        /// <summary>
        /// Unlike a tap, this sets SelectedItem whatever the SelectionMode is and leaves IsSelected
        /// alone.
        /// </summary>
        public void OnItemLongPressed(object item)
        {
            SelectedItem = item;
            LongPressEvent?.Invoke(this, new ItemTappedEventArgs(null, item, ItemsSource?.Cast<object>().ToList().IndexOf(item) ?? -1));
        }
    }

    /// <summary>
    /// The live values of the selected PIDs, one row each.
    /// </summary>
    public class UserPIDsDataGrid : DataGridBase
    {
        protected override View CreateRow()
        {
            var label = new Label();
            // OutputString is re-raised by PID whenever its name, value or unit labels change, so
            // the row text stays current.
            label.SetBinding(Label.TextProperty, nameof(IPid.OutputString));
            return label;
        }
    }

    /// <summary>
    /// A plot for each DataPlotModel of ItemsSource.
    /// </summary>
    public class LivePlotsGrid : DataGridBase
    {
        public static readonly BindableProperty PlotHeightProperty = BindableProperty.Create(nameof(PlotHeight), typeof(int), typeof(LivePlotsGrid), 200);

        public int PlotHeight { get => (int)GetValue(PlotHeightProperty); set => SetValue(PlotHeightProperty, value); }

        protected override View CreateRow()
        {
            var plot = new PlotView();
            // "." binds the item itself, a DataPlotModel, as the plot's model.
            plot.SetBinding(PlotView.ModelProperty, ".");
            // Every plot follows the grid's PlotHeight, which defaults to 200.
            plot.SetBinding(HeightRequestProperty, new Binding(nameof(PlotHeight), source: this));
            return plot;
        }
    }

    /// <summary>
    /// The I/M readiness monitors, complete or incomplete, under a header with the DTC count.
    /// </summary>
    public class ReadinessTestsGrid : DataGridBase
    {
        public static readonly BindableProperty AllTestsCompleteProperty = BindableProperty.Create(nameof(AllTestsComplete), typeof(bool), typeof(ReadinessTestsGrid), false);
        public static readonly BindableProperty DTCCountProperty = BindableProperty.Create(nameof(DTCCount), typeof(int), typeof(ReadinessTestsGrid), 0);
        public static readonly BindableProperty VINProperty = BindableProperty.Create(nameof(VIN), typeof(string), typeof(ReadinessTestsGrid), string.Empty);
        public static readonly BindableProperty ShowHeaderProperty = BindableProperty.Create(nameof(ShowHeader), typeof(bool), typeof(ReadinessTestsGrid), true);

        public ReadinessTestsGrid()
        {
            var dtcs = new Label();
            // Shows, for example, "DTCs: 3" under the title.
            dtcs.SetBinding(Label.TextProperty, new Binding(nameof(DTCCount), source: this, stringFormat: "DTCs: {0}"));
            Header.Children.Add(dtcs);
            // Hides the whole header, title included, when ShowHeader is false.
            Header.SetBinding(IsVisibleProperty, new Binding(nameof(ShowHeader), source: this));
        }

        public bool AllTestsComplete { get => (bool)GetValue(AllTestsCompleteProperty); set => SetValue(AllTestsCompleteProperty, value); }
        public int DTCCount { get => (int)GetValue(DTCCountProperty); set => SetValue(DTCCountProperty, value); }
        public string VIN { get => (string)GetValue(VINProperty); set => SetValue(VINProperty, value); }
        public bool ShowHeader { get => (bool)GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }

        protected override View CreateRow()
        {
            var name = new Label();
            name.SetBinding(Label.TextProperty, nameof(ReadinessMonitor.Name));
            var status = new Label();
            // Status shows "Complete" or "Incomplete" from the monitor's IsCompleted.
            status.SetBinding(Label.TextProperty, nameof(ReadinessMonitor.Status));
            return new HorizontalStackLayout { name, status };
        }
    }
}
