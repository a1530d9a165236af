// Stand-in for OxyPlot.Maui.Skia's PlotView (the OxyPlot renderer for MAUI, not served here):
// a MAUI view holding a PlotModel, updated when the model asks for a redraw. It draws nothing;
// a host shows it as text.
using OxyPlot;

namespace OxyPlot.Maui.Skia;

public class PlotView : Microsoft.Maui.Controls.View, IPlotView
{
    public static readonly Microsoft.Maui.Controls.BindableProperty ModelProperty =
        Microsoft.Maui.Controls.BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView), null, propertyChanged: OnModelChanged);

    public PlotModel Model
    {
        get => (PlotModel)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>
    /// How many times the model was redrawn.
    /// </summary>
    public int Redraws { get; private set; }

    Model IView.ActualModel => Model;

    public PlotModel ActualModel => Model;

    public IController ActualController => null;

    public OxyRect ClientArea => new OxyRect(0, 0, WidthRequest, HeightRequest);

    private static void OnModelChanged(Microsoft.Maui.Controls.BindableObject bindable, object oldValue, object newValue)
    {
        var view = (PlotView)bindable;
        ((IPlotModel)oldValue)?.AttachPlotView(null);
        ((IPlotModel)newValue)?.AttachPlotView(view);
        view.InvalidatePlot(true);
    }

    public void InvalidatePlot(bool updateData = true)
    {
        if (Model != null)
        {
            lock (Model.SyncRoot)
                ((IPlotModel)Model).Update(updateData);
        }
        Redraws++;
    }

    public void HideTracker() { }
    public void HideZoomRectangle() { }
    public void SetClipboardText(string text) { }
    public void SetCursorType(CursorType cursorType) { }
    public void ShowTracker(TrackerHitResult trackerHitResult) { }
    public void ShowZoomRectangle(OxyRect rectangle) { }
}
