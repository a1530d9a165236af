/*
 * Checks the adapter's parsing and rule code on fixed reply strings, with no vehicle or page
 * involved. Replies are written as the adapter sends them, with lines ended by carriage returns
 * and a closing '>' prompt. The live-PID test changes the shared AppShellModel.Instance.UseMetric
 * and switches it back to metric before asserting.
 */
using OS.OBDII.Communication;
using OS.OBDII.Models;

namespace OS.OBDII.Tests;

public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this no-op TestApp.Ui call comes before every
    /// test body.
    /// </summary>
    public RuleTests() => TestApp.Ui(() => 0);

    [Fact]
    public void RepliesSplitIntoEachEcusMessage()
    {
        // The echoed 0100 line is dropped, and after each header the 06 is the byte count of the
        // six data bytes that are kept.
        var messages = OBD2DeviceAdapter.Messages("0100\r7E8 06 41 00 BE 1F A8 13\r7E9 06 41 00 00 04 00 01\r\r>", 0x41);
        Assert.Equal(new uint[] { 0x7E8, 0x7E9 }, messages.Select(m => m.EcuId));
        Assert.Equal(6, messages[1].Data.Length);
        Assert.Empty(OBD2DeviceAdapter.Messages("SEARCHING...\rNO DATA\r\r>", 0x41));
    }

    [Fact]
    public void SupportedPidsComeFromEveryEcuAndFollowTheNextRange()
    {
        var adapter = new OBD2DeviceAdapter(null);
        adapter.CreateQueue(QueueSets.getSuportedPIDS);
        Assert.Equal("0100\r", adapter.GetNextQueuedCommand());
        // For 0x7E8, 80 marks 0x01, 10 marks 0x0C, and the last bit marks 0x20, which queues the
        // 0120 range. For 0x7E9, 08 marks 0x0D.
        adapter.ParseResponse("7E8 06 41 00 80 10 00 01\r7E9 06 41 00 00 08 00 00\r\r>");
        Assert.Equal("0120\r", adapter.GetNextQueuedCommand());
        bool listed = false;
        adapter.OBD2AdapterEvent += (s, e) => listed |= e.EventType == OBD2AdapterEventTypes.ECUList;
        // No last bit is set in this reply, so discovery ends and raises the ECU list event; the
        // 02 marks 0x2F.
        adapter.ParseResponse("7E8 06 41 20 00 02 00 00\r\r>");
        Assert.True(listed);
        Assert.Null(adapter.GetNextQueuedCommand());
        Assert.Equal(new uint[] { 0x01, 0x0C, 0x20, 0x2F }, adapter.ECUList.Single(e => e.Id == 0x7E8).SupportedPIDS.Select(p => p.Code));
        Assert.Equal(0x0DU, adapter.ECUList.Single(e => e.Id == 0x7E9).SupportedPIDS.Single().Code);
    }

    [Fact]
    public void LivePidsFollowTheirFormulaInMetricOrEnglish()
    {
        var adapter = new OBD2DeviceAdapter(null);
        var values = new List<object>();
        adapter.OBD2AdapterEvent += (s, e) => values.Add(e.dataObject);
        adapter.CurrentRequest = DeviceRequestType.spn;
        ViewModels.AppShellModel.Instance.UseMetric = true;
        // Worked values: 1A F8 gives 6904/4 = 1726 rpm; 7B gives 123 - 40 = 83 °C; 5A gives 90/200
        // = 0.45 V; 40 00 gives 16384 × 8/65536 = 2.0 V; and 81 00 gives 0x8100/256 - 128 = 1.0
        // mA.
        foreach (var (pid, reply) in new[] { (0x0C, "41 0C 1A F8"), (0x05, "41 05 7B"), (0x14, "41 14 5A 80"), (0x24, "41 24 80 00 40 00"), (0x34, "41 34 80 00 81 00"), (0x03, "41 03 02 00") })
        {
            adapter.CurrentLivePIDRequest = pid;
            adapter.ParseResponse(reply + "\r\r>");
        }
        Assert.Equal(1726.0, values[0]);
        Assert.Equal(83.0, values[1]);
        Assert.Equal(0.45, ((O2PID)values[2]).Volts, 3);
        Assert.Equal(2.0, ((O2WidePIDVolts)values[3]).Volts, 3);
        Assert.Equal(1.0, ((O2WidePIDmA)values[4]).mA, 3);
        var fuel = (FuelSystemStatus[])values[5];
        Assert.True(fuel[0].Active);
        Assert.False(fuel[1].Active);
        ViewModels.AppShellModel.Instance.UseMetric = false;
        adapter.CurrentLivePIDRequest = 0x05;
        // In English units, 83 × 1.8 + 32 = 181.4 °F, and 0x64 = 100 km/h becomes 62.1 mph.
        adapter.ParseResponse("41 05 7B\r\r>");
        adapter.CurrentLivePIDRequest = 0x0D;
        adapter.ParseResponse("41 0D 64\r\r>");
        // Metric is restored before the asserts, so a failed assert cannot leave the shared
        // setting in English.
        ViewModels.AppShellModel.Instance.UseMetric = true;
        Assert.Equal(181.4, (double)values[6], 1);
        Assert.Equal(62.1, (double)values[7], 1);
    }

    [Fact]
    public void MonitorStatusBytesGiveSupportedMonitorsAndTheirState()
    {
        // Byte A 0x83 holds 3 DTCs in its low bits. Byte B 0x17 means spark ignition, with three
        // monitors supported and misfire incomplete. Byte C 0x05 adds catalyst and evaporative
        // system, and D 0x01 marks catalyst incomplete.
        var spark = OBD2DeviceAdapter.ParseMonitors(new byte[] { 0x41, 0x01, 0x83, 0x17, 0x05, 0x01 }, out int dtcs);
        Assert.Equal(3, dtcs);
        Assert.Equal(new[] { "Misfire", "Fuel System", "Components", "Catalyst", "Evaporative System" }, spark.Select(m => m.Name));
        Assert.False(spark[0].IsCompleted);
        Assert.False(spark[3].IsCompleted);
        Assert.True(spark[4].IsCompleted);
        // Byte B 0x08 sets bit 3, so C 0x41 and D 0x40 are read with the compression-ignition
        // names, and only PM filter is incomplete.
        var compression = OBD2DeviceAdapter.ParseMonitors(new byte[] { 0x41, 0x41, 0x00, 0x08, 0x41, 0x40 }, out dtcs);
        Assert.Equal(-1, dtcs);
        Assert.Equal(new[] { "NMHC Catalyst", "PM Filter" }, compression.Select(m => m.Name));
        Assert.Equal(new[] { true, false }, compression.Select(m => m.IsCompleted));
    }

    [Fact]
    public void VinRepliesParseInMultiFrameAndOneLineForms()
    {
        // The same VIN arrives in three forms. The first is headerless CAN frames after the 0x14 =
        // 20 byte length, which is 49 02 01 plus 17 characters. The second is headed frames 10 14,
        // 21 and 22. The third is five four-byte 49 02 nn lines, whose three leading zeros are
        // padding.
        Assert.Equal("1FTFW1ET9DFC10312", OBD2DeviceAdapter.ParseVIN("014\r0: 49 02 01 31 46 54\r1: 46 57 31 45 54 39 44\r2: 46 43 31 30 33 31 32\r\r>"));
        Assert.Equal("1FTFW1ET9DFC10312", OBD2DeviceAdapter.ParseVIN("7E8 10 14 49 02 01 31 46 54\r7E8 21 46 57 31 45 54 39 44\r7E8 22 46 43 31 30 33 31 32\r\r>"));
        Assert.Equal("1FTFW1ET9DFC10312", OBD2DeviceAdapter.ParseVIN("49 02 01 00 00 00 31\r49 02 02 46 54 46 57\r49 02 03 31 45 54 39\r49 02 04 44 46 43 31\r49 02 05 30 33 31 32\r\r>"));
        Assert.Equal("", OBD2DeviceAdapter.ParseVIN("NO DATA\r\r>"));
    }

    [Fact]
    public void AdapterMessagesAreFound()
    {
        // NO DATA counts as an adapter message only when the third argument is true.
        Assert.True(OBD2Device.CheckForDongleMessages("SEARCHING...\rUNABLE TO CONNECT\r\r>", out string message));
        Assert.Equal("UNABLE TO CONNECT", message);
        Assert.True(OBD2Device.CheckForDongleMessages("BUS INIT: ...ERROR\r>", out message));
        Assert.True(OBD2Device.CheckForDongleMessages("?\r\r>", out _));
        Assert.False(OBD2Device.CheckForDongleMessages("NO DATA\r\r>", out _));
        Assert.True(OBD2Device.CheckForDongleMessages("NO DATA\r\r>", out _, true));
        Assert.False(OBD2Device.CheckForDongleMessages("41 0C 1A F8\r\r>", out _));
    }

    [Fact]
    public void VinValidationRules()
    {
        // A null result means the VIN is valid. A 16-character VIN, one containing the letter O,
        // and one with a changed check digit are each refused.
        Assert.Null(VinUtils.ValidateVIN("1FTFW1ET9DFC10312"));
        Assert.NotNull(VinUtils.ValidateVIN("1FTFW1ET9DFC1031"));
        Assert.NotNull(VinUtils.ValidateVIN("1FTFW1ET9DFC1O312"));
        Assert.NotNull(VinUtils.ValidateVIN("1FTFW1ET8DFC10312"));
        Assert.Equal("1FTFW1ET9DFC10312", Behaviors.Max17AlphaValidationBehavior.Filter("1ftfw1-et9dfc10312xyz"));
    }

    [Fact]
    public void UserPidRuleScalesAndOffsetsTheDataBytes()
    {
        // After the echoed 62 F4 0D, the bytes 01 00 make 256, and 256 × 0.5 - 40 = 88. A reply
        // one byte short of ByteCount gives null.
        var pid = new UserPID(0) { Request = "22F40D", ByteCount = 2, Scale = 0.5, Offset = -40 };
        Assert.Equal(88.0, pid.Evaluate(new byte[] { 0x62, 0xF4, 0x0D, 0x01, 0x00 }));
        Assert.Null(pid.Evaluate(new byte[] { 0x62, 0xF4, 0x0D, 0x01 }));
    }
}
