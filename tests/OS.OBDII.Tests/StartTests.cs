/*
 * Drives the app through its window. It covers home navigation to each page and back, the About
 * page's texts, link and density-based style set, and the ad settings of the About and Snapshot
 * view models.
 */
using OS.OBDII.Controls;
using OS.OBDII.Stubs.Platform;
using OS.OBDII.Views;
using static OS.OBDII.Tests.TestApp;

namespace OS.OBDII.Tests;

public class StartTests
{
    /// <summary>
    /// Collects the text of every Button and Label in the current page's tree; other elements map
    /// to null and are filtered out.
    /// </summary>
    private static List<string> Texts() => Ui(() => Tree(CurrentPage).Select(e => e switch { Button b => b.Text, Label l => l.Text, _ => null }).Where(t => t != null).ToList());

    [Fact]
    public void OpensOnHomeAndEachPageReturns()
    {
        Window();
        Assert.IsType<HomePage>(CurrentPage);
        // Subset is used, so the home page may show more texts than these four.
        Assert.Subset(Texts().ToHashSet(), new HashSet<string> { "Live Data", "I/M Monitors", "Snapshot", "About" });
        Tap("Live Data");
        Wait(() => CurrentPage is LiveHomePage);
        foreach (var (button, page) in new[] { ("OBDII PIDS", typeof(OBD2PIDSPage)), ("User PIDS", typeof(UserPIDSPage)), ("VIN Lookup", typeof(VINLookupPage)) })
        {
            Tap(button);
            Wait(() => CurrentPage.GetType() == page);
            // Pages under Live Data are left by popping without animation, while the pages in the
            // loop below use their Back button.
            Ui(() => CurrentPage.Navigation.PopAsync(false));
            Wait(() => CurrentPage is LiveHomePage);
        }
        Tap("Back");
        Wait(() => CurrentPage is HomePage);
        foreach (var (button, page) in new[] { ("I/M Monitors", typeof(IMMonitorsPage)), ("Snapshot", typeof(SnapshotPage)) })
        {
            Tap(button);
            Wait(() => CurrentPage.GetType() == page);
            Tap("Back");
            Wait(() => CurrentPage is HomePage);
        }
    }

    [Fact]
    public void AboutShowsTheAppOpensItsAddressesAndReturns()
    {
        Window();
        Tap("About");
        Wait(() => CurrentPage is AboutPage);
        var texts = Texts();
        Assert.Contains("for Android", texts);
        Assert.Contains("Ads Version", texts);
        Assert.Contains("Ad-free Version", texts);
        Assert.Contains(texts, t => t.StartsWith("Version "));
        Tap("Windows Version");
        // The link is checked by polling the addresses recorded as opened.
        Wait(() => PlatformStandIns.Browser.Opened.Contains("https://www.vellezasolutions.example/home#obdii-windows"));
        // The style set follows the screen's density: 2.625 is 420 DPI, so the small set.
        Assert.Contains(Ui(() => CurrentPage.Resources.MergedDictionaries.ToList()), d => d is Views.Styles.Styles_sm);
        Tap("Ok");
        Wait(() => CurrentPage is HomePage);
    }

    [Fact]
    public void EveryPageWithAnAdSlotHoldsTheBanner()
    {
        var about = new ViewModels.AboutViewModel();
        var snapshot = new ViewModels.SnapshotViewModel(ViewModels.AppShellModel.Instance);
        // Both flags are expected to be true, and the Snapshot ad slot must hold an AdMobView with
        // the banner unit ID.
        Assert.True(about.AdsAreActive);
        Assert.True(about.ShowFullAppLink);
        var banner = Assert.IsType<AdMobView>(snapshot.AdContent);
        Assert.Equal(UI.Constants.BANNER_AD_ID, banner.AdUnitId);
    }
}
