/*
 * Runs vehicle jobs end to end through the pages: live OBDII and user PIDs, I/M monitors, snapshot
 * and VIN lookup, each waiting on view-model state. Flags set on Elm bring about the UNABLE TO
 * CONNECT and silent-vehicle cases, and each test that sets one clears it again. The expected VIN
 * decodings agree with VpicServer.Decode.
 */
using System.Globalization;
using OS.OBDII.Models;
using OS.OBDII.ViewModels;
using OS.OBDII.Views;
using static OS.OBDII.Tests.TestApp;

namespace OS.OBDII.Tests;

public class VehicleJobTests
{
    /// <summary>
    /// Opens a fresh window, goes to Live Data, taps the named button and returns the page once it
    /// is of type T.
    /// </summary>
    private static T OpenFromLiveData<T>(string button) where T : Page
    {
        Window();
        Tap("Live Data");
        Wait(() => CurrentPage is LiveHomePage);
        Tap(button);
        Wait(() => CurrentPage is T);
        return (T)CurrentPage;
    }

    [Fact]
    public void OBDIIPidsListsTheSupportedPidsThenShowsTheSelectedOnesLive()
    {
        var page = OpenFromLiveData<OBD2PIDSPage>("OBDII PIDS");
        var vm = (OBD2PIDSViewModel)page.BindingContext;
        // PID discovery must finish first: the status reads Ready and more than ten PIDs are
        // listed.
        Wait(() => vm.StatusMessage == "Ready" && vm.SupportedPIDS.Count > 10);
        Assert.Contains(vm.SupportedPIDS, p => p.Description == "Engine RPM");
        Assert.Contains(vm.SupportedPIDS, p => p.Description == "O2 Bank 1 Sensor 1 Voltage");
        // Neither 0x13 nor the range bit 0x20 may appear among the listed PIDs.
        Assert.DoesNotContain(vm.SupportedPIDS, p => p.Code == 0x13 || p.Code == 0x20);
        Ui(() => { foreach (var p in vm.SupportedPIDS.Where(p => p.Code is 0x0C or 0x03)) p.IsSelected = true; });
        Tap("Start");
        // The job counts as live once an RPM reading arrives as a double; PID 0x03 comes back as a
        // FuelSystemStatus.
        Wait(() => vm.IsLive && vm.SelectedPIDS.Any(p => p.Code == 0x0C && p.Value is double));
        Assert.Contains(vm.SelectedPIDS, p => p.Value is FuelSystemStatus);
        Tap("Stop");
        Wait(() => !vm.IsLive && !vm.IsCommunicating);
        // Calling Stop after the job has ended leaves the page and returns to LiveHomePage.
        Ui(() => vm.Stop());
        Wait(() => CurrentPage is LiveHomePage);
    }

    [Fact]
    public void OBDIIPidsPlotsEnglishUnitsOnTheEnglishScale()
    {
        var page = OpenFromLiveData<OBD2PIDSPage>("OBDII PIDS");
        var vm = (OBD2PIDSViewModel)page.BindingContext;
        Wait(() => vm.StatusMessage == "Ready" && vm.SupportedPIDS.Count > 10);
        Ui(() => { vm.UseMetric = false; vm.UsePlots = true; vm.SupportedPIDS.Single(p => p.Code == 0x05).IsSelected = true; });
        Tap("Start");
        Wait(() => vm.PlotData.Count == 1 && vm.PlotData[0].Points.Count > 0);
        // Update(true) makes OxyPlot compute the axis range. The coolant range of -40 to 215 °C
        // becomes -40 and 215 × 1.8 + 32 = 419 °F.
        var axis = Ui(() => { ((OxyPlot.IPlotModel)vm.PlotData[0]).Update(true); return vm.PlotData[0].Axes[1]; });
        Assert.Equal(-40, axis.ActualMinimum, 3);
        Assert.Equal(419, axis.ActualMaximum, 3);
        Tap("Stop");
        Wait(() => !vm.IsCommunicating);
        Ui(() => { vm.UseMetric = true; vm.Stop(); });
    }

    [Fact]
    public void AdapterMessageEndsDiscoveryWithTheMessage()
    {
        var page = OpenFromLiveData<OBD2PIDSPage>("OBDII PIDS");
        var vm = (OBD2PIDSViewModel)page.BindingContext;
        Wait(() => vm.StatusMessage == "Ready");
        Elm.UnableToConnect = true;
        Ui(() => vm.InitializeDeviceCommand.Execute(null));
        // Discovery stops, the adapter's message becomes the status, and ErrorExists is set.
        Wait(() => vm.StatusMessage == "UNABLE TO CONNECT");
        Assert.True(vm.ErrorExists);
        Elm.UnableToConnect = false;
        Ui(() => vm.Stop());
    }

    [Fact]
    public void IMMonitorsReadsTheReadinessMonitorsAndDtcCount()
    {
        Window();
        Tap("I/M Monitors");
        Wait(() => CurrentPage is IMMonitorsPage);
        var vm = (IMMonitorsViewModel)CurrentPage.BindingContext;
        Tap("Start");
        // Eight monitors and two DTCs are expected; ShowOnlyNotReady then leaves only two
        // monitors.
        Wait(() => vm.ReadinessMonitors.Count == 8 && vm.DTCCount == 2);
        Assert.False(vm.ReadinessMonitors.Single(m => m.Name == "Catalyst").IsCompleted);
        Assert.True(vm.ReadinessMonitors.Single(m => m.Name == "Misfire").IsCompleted);
        Ui(() => vm.ShowOnlyNotReady = true);
        Wait(() => vm.ReadinessMonitors.Count == 2);
        Tap("Stop");
        Wait(() => !vm.IsCommunicating);
    }

    [Fact]
    public void IMMonitorsGivesUpWhenTheVehicleDoesNotAnswer()
    {
        Window();
        Tap("I/M Monitors");
        Wait(() => CurrentPage is IMMonitorsPage);
        var vm = (IMMonitorsViewModel)CurrentPage.BindingContext;
        Elm.Silent = true;
        Tap("Start");
        // A longer wait is allowed, since the job gives up only after the vehicle stays silent;
        // afterwards the start/stop control must be usable again.
        Wait(() => vm.StatusMessage == "No Response From Vehicle", 40);
        Assert.True(vm.CanStartStop);
        Elm.Silent = false;
    }

    [Fact]
    public void SnapshotReadsTheVehicleAndLooksUpItsVin()
    {
        Window();
        Tap("Snapshot");
        Wait(() => CurrentPage is SnapshotPage);
        var vm = (SnapshotViewModel)CurrentPage.BindingContext;
        Tap("Get Status");
        Wait(() => vm.StatusMessage == "Ready" && vm.ReadinessMonitors.Count == 8);
        Assert.Equal("1FTFW1ET9DFC10312", vm.VIN);
        Assert.True(vm.IsVinValid);
        Assert.Equal(2, vm.DTCCount);
        Assert.Equal("ISO 15765-4 (CAN 11/500)", vm.SystemProtocolDescription);
        Assert.NotEmpty(vm.DistSinceReset);
        Tap("Lookup VIN");
        Wait(() => CurrentPage is VINLookupPage);
        var vin = (VINLookupViewModel)CurrentPage.BindingContext;
        // The VIN 1FTFW1ET matches the F-150 pattern. The year comes from the 10th character D, at
        // index 3, plus 2010 because the 7th character, E, is a letter, giving 2013.
        Wait(() => vin.Make == "FORD" && vin.Model == "F-150" && vin.ModelYear == 2013);
    }

    [Fact]
    public void SnapshotEndsOnAnAdapterMessageAndShowsIt()
    {
        Window();
        Tap("Snapshot");
        Wait(() => CurrentPage is SnapshotPage);
        var vm = (SnapshotViewModel)CurrentPage.BindingContext;
        Elm.UnableToConnect = true;
        Tap("Get Status");
        Wait(() => vm.EmptyGridMessage == "UNABLE TO CONNECT" && !vm.IsCommunicating);
        Assert.True(vm.ErrorExists);
        Assert.Equal("UNABLE TO CONNECT", vm.StatusMessage);
        Elm.UnableToConnect = false;
    }

    [Fact]
    public void VinLookupDecodesReadsAndRejects()
    {
        Window();
        var vm = new VINLookupViewModel(AppShellModel.Instance, "");
        Ui(() => vm.ModelEvent += (s, e) => { });
        vm.VIN = "1G1ZD5STXJF123456";
        // Under de-DE the comma is the decimal separator, so this checks that 1.5 litres is still
        // read correctly. The finally block resets the culture for other tests.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            vm.LookupVINCommand.Execute(null);
            Wait(() => vm.Make == "CHEVROLET" && vm.EngineCylinders == 4);
            Assert.Equal(1.5, vm.EngineLiters);
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentCulture = null;
        }
        // Changing the check digit from X to 0 makes the lookup refuse the VIN and clear Make.
        vm.VIN = "1G1ZD5ST0JF123456";
        vm.LookupVINCommand.Execute(null);
        Wait(() => vm.StatusMessage == "Invalid VIN" && vm.Make == "");
        vm.ReadVINCommand.Execute(null);
        Wait(() => vm.VIN == "1FTFW1ET9DFC10312" && vm.Make == "FORD");
    }

    [Fact]
    public void UserPidsAreKeptAndPolledLive()
    {
        Window();
        var vm = (UserPIDsPageViewModel)MauiProgram.Services.GetService(typeof(UserPIDsPageViewModel));
        Ui(() =>
        {
            // All saved PIDs are removed first, so the list holds only the two added here. The
            // first PID's request is not set here, yet it shows as 010C, and its 0.25 scale turns
            // its two bytes into rpm.
            foreach (var p in vm.UserPIDs) p.IsSelected = true;
            vm.RemovePIDsCommand.Execute(null);
            vm.AddPIDCommand.Execute(null);
            vm.PIDToEdit.Name = "Engine RPM";
            vm.PIDToEdit.ByteCount = 2;
            vm.PIDToEdit.Scale = 0.25;
            vm.AddPIDCommand.Execute(null);
            vm.PIDToEdit.Name = "Unanswered";
            vm.PIDToEdit.Request = "22F190";
            vm.SaveUserPIDs();
        });
        // A new view model reloads what SaveUserPIDs stored, including the scale.
        var again = new UserPIDsPageViewModel(AppShellModel.Instance);
        Assert.Equal(new[] { "Engine RPM (010C)", "Unanswered (22F190)" }, again.UserPIDs.Select(p => p.Description));
        Assert.Equal(0.25, again.UserPIDs[0].Scale);
        Ui(() => { foreach (var p in vm.UserPIDs) p.IsSelected = true; vm.StartStopCommand.Execute(null); });
        Wait(() => vm.UserPIDs[0].Value is double rpm && rpm >= 800 && vm.PlotData[0].Points.Count > 2);
        // The 22F190 request gets no answer, so its value stays null.
        Assert.Null(vm.UserPIDs[1].Value);
        Ui(() => vm.StartStopCommand.Execute(null));
        Wait(() => !vm.IsCommunicating);
    }
}
