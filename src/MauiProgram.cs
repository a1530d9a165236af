using OS.OBDII.Interfaces;
using OS.OBDII.Services;
using OS.OBDII.ViewModels;

namespace OS.OBDII;

public static class MauiProgram
{
    /// <summary>
    /// The app's services, for the pages that resolve their own.
    /// </summary>
    public static IServiceProvider Services { get; private set; }

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
#if ANDROID
        builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<Controls.AdMobView, PartialClasses.AdMobViewHandler>());
#endif
        builder.Services.AddSingleton<IOBDIICommonUI>(AppShellModel.Instance);
        builder.Services.AddSingleton<UserPIDsPageViewModel>();
        builder.Services.AddSingleton<IDynamicResourcesService, DynamicResourcesService>();
        var app = builder.Build();
        Services = app.Services;
        return app;
    }
}
