/*
 * Runs a view model's sequence of ELM327 requests and turns the replies into values. CreateQueue
 * fills a queue from a fixed list of steps, and GetNextQueuedRequest hands out each command and
 * records it as CurrentRequest. The caller sends that command and passes the whole reply to
 * ParseResponse, which chooses a parser by CurrentRequest. Every parser reads the reply through
 * Messages, and results are raised through OBD2AdapterEvent in metric or English units according
 * to UseMetric. ECUList lasts across queues, and the supported-PIDs parser adds its own follow-up
 * requests to the queue.
 */
using System.Globalization;
using System.Text;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using OS.OBDII.ViewModels;

namespace OS.OBDII.Communication
{
    /// <summary>
    /// Runs the request queues of a view model and turns the ELM327's replies into values,
    /// raised as OBD2AdapterEvents.
    /// </summary>
    public class OBD2DeviceAdapter
    {
        private readonly IOBDIICommonUI appShell;
        private readonly Queue<(DeviceRequestType Type, string Code)> queue = new();
        /// <summary>
        /// The code of the request last dequeued; ParseSupportedPIDs reads its PID range from it.
        /// </summary>
        private string currentCode = string.Empty;

        public OBD2DeviceAdapter(IOBDIICommonUI appShell)
        {
            this.appShell = appShell;
        }

        public event OBD2AdapterEventHandler OBD2AdapterEvent;

        public QueueSets CurrentQueueSet { get; set; }

        public DeviceRequestType CurrentRequest { get; set; } = DeviceRequestType.None;

        /// <summary>
        /// The PID a live-data reply must carry to be accepted; it is set by the caller before
        /// sending.
        /// </summary>
        public int CurrentLivePIDRequest { get; set; }

        public List<ECU> ECUList { get; } = new List<ECU>();

        /// <summary>
        /// Without a shell passed in, the shared AppShellModel instance decides.
        /// </summary>
        private bool UseMetric => (appShell ?? AppShellModel.Instance).UseMetric;

        /// <summary>
        /// Steps are listed in send order, each as its bare command code. Sets missing here (None,
        /// getDeviceIdentifier, normal) give an empty queue, and every step must have an entry in
        /// ELM327CommandDictionary.
        /// </summary>
        private static readonly Dictionary<QueueSets, DeviceRequestType[]> QueueDefinitions = new()
        {
            [QueueSets.resetAdapter] = new[] { DeviceRequestType.ResetELM },
            // OBDII PIDs: headers on, so each ECU that answers is known by its CAN id.
            [QueueSets.macr] = new[] { DeviceRequestType.EchoOff, DeviceRequestType.LinefeedsOff, DeviceRequestType.requestCanHeader, DeviceRequestType.requestEffectiveCANID, DeviceRequestType.vehicleReadinessA1, DeviceRequestType.requestModuleId },
            // I/M: ends with the protocol query; its reply is parsed when the queue runs out.
            [QueueSets.Initialize] = new[] { DeviceRequestType.EchoOff, DeviceRequestType.LinefeedsOff, DeviceRequestType.HeadersOff, DeviceRequestType.SetProtocol, DeviceRequestType.SetTimeout, DeviceRequestType.RequestDefaultData, DeviceRequestType.Protocol },
            // VIN: ends with the VIN request; its reply is parsed when the queue runs out.
            [QueueSets.InitializeAdapter] = new[] { DeviceRequestType.EchoOff, DeviceRequestType.LinefeedsOff, DeviceRequestType.HeadersOff, DeviceRequestType.AT_SP_SetCANBaudRate, DeviceRequestType.PID_33_TEST_CAN_2, DeviceRequestType.AT_SH_SetHeader, DeviceRequestType.PID_09_VINCALID },
            [QueueSets.getSystemProtocol] = new[] { DeviceRequestType.Protocol },
            [QueueSets.getSuportedPIDS] = new[] { DeviceRequestType.SupportedPIDs },
            [QueueSets.getO2Bank1S13] = new[] { DeviceRequestType.O2Locations13 },
            [QueueSets.getO2Bank2S1D] = new[] { DeviceRequestType.O2Locations1D },
            [QueueSets.Mode06_DTCsClear] = new[] { DeviceRequestType.MonitorStatus },
            [QueueSets.Mode06_DriveCycle] = new[] { DeviceRequestType.MonitorStatusThisCycle },
            [QueueSets.Snapshot] = new[] { DeviceRequestType.EchoOff, DeviceRequestType.LinefeedsOff, DeviceRequestType.HeadersOff, DeviceRequestType.SetProtocol, DeviceRequestType.PID_09_VINCALID, DeviceRequestType.MonitorStatus, DeviceRequestType.DistanceWithMIL, DeviceRequestType.DistanceSinceCleared, DeviceRequestType.ProtocolDescription },
        };

        public void CreateQueue(QueueSets queueSet)
        {
            // Pending steps of the previous set are dropped; CurrentRequest stays until the next
            // dequeue.
            queue.Clear();
            CurrentQueueSet = queueSet;
            // Only a supported-PIDs run rebuilds ECUList, so later O2 steps still see the ECUs it
            // found.
            if (queueSet == QueueSets.getSuportedPIDS)
                ECUList.Clear();
            if (QueueDefinitions.TryGetValue(queueSet, out var steps))
                foreach (var step in steps)
                    queue.Enqueue((step, OBD2Device.ELM327CommandDictionary[step].Code));
        }

        public void ClearQueue()
        {
            // Resetting CurrentRequest to None means a late reply matches no parser and is
            // ignored.
            queue.Clear();
            CurrentRequest = DeviceRequestType.None;
        }

        /// <summary>
        /// The next request of the queue, which becomes CurrentRequest. A whole request ends with
        /// a carriage return; with commandOnly the caller adds its argument and the return itself,
        /// unless withReturn asks for it. Null, with CurrentRequest kept, when the queue is empty.
        /// </summary>
        public string GetNextQueuedRequest(bool commandOnly = false, bool withReturn = false)
        {
            if (!queue.TryDequeue(out var next))
                return null;
            CurrentRequest = next.Type;
            currentCode = next.Code;
            // For a queued "ATE0": the default gives "ATE0\r", commandOnly gives "ATE0", and
            // commandOnly with withReturn gives "ATE0\r" again.
            return !commandOnly || withReturn ? next.Code + "\r" : next.Code;
        }

        public string GetNextQueuedCommand() => GetNextQueuedRequest();

        private void Raise(OBD2AdapterEventArgs e) => OBD2AdapterEvent?.Invoke(this, e);

        private void RaiseProperty(string propertyName, object value)
            => Raise(new OBD2AdapterEventArgs { EventType = OBD2AdapterEventTypes.PropertyChanged, propertyName = propertyName, dataObject = value });

        /// <summary>
        /// Parses a whole reply (up to the prompt) to the current request.
        /// </summary>
        public void ParseResponse(string response)
        {
            // Setup steps such as ATE0 or ATSP have no case, so their replies are ignored.
            switch (CurrentRequest)
            {
                case DeviceRequestType.Protocol:
                    // Takes the last line and strips a leading 'A', so "A6" gives 6 and "7" gives
                    // 7, read as hex. A value that can't be parsed leaves SystemProtocolID
                    // unchanged.
                    string number = Lines(response).LastOrDefault()?.TrimStart('A') ?? "";
                    if (int.TryParse(number, NumberStyles.HexNumber, null, out int protocol))
                        OBD2Device.SystemProtocolID = protocol;
                    break;
                case DeviceRequestType.ProtocolDescription:
                    RaiseProperty("SystemProtocolDescription", Lines(response).LastOrDefault()?.Replace("AUTO, ", "") ?? "");
                    break;
                case DeviceRequestType.SupportedPIDs:
                    ParseSupportedPIDs(response);
                    break;
                case DeviceRequestType.O2Locations13:
                case DeviceRequestType.O2Locations1D:
                    ParseO2Locations(response);
                    break;
                case DeviceRequestType.spn:
                    ParseLivePID(response);
                    break;
                case DeviceRequestType.MonitorStatus:
                case DeviceRequestType.MonitorStatusThisCycle:
                    ParseMonitorStatus(response);
                    break;
                case DeviceRequestType.DistanceWithMIL:
                case DeviceRequestType.DistanceSinceCleared:
                    // Only the first service 01 message counts. Bytes A and B give A*256+B km, so
                    // 01 2C is 300 km; the English text is rounded to whole miles.
                    var distance = Messages(response, 0x41).FirstOrDefault();
                    if (distance.Data?.Length >= 4)
                    {
                        double km = distance.Data[2] * 256 + distance.Data[3];
                        string text = UseMetric ? $"{km} km" : $"{Math.Round(StandardPIDs.ToEnglish(km, "km"))} mi";
                        RaiseProperty(CurrentRequest == DeviceRequestType.DistanceWithMIL ? "DistWithDTC" : "DistSinceReset", text);
                    }
                    break;
                case DeviceRequestType.PID_09_VINCALID:
                    RaiseProperty("VIN", ParseVIN(response));
                    break;
            }
        }

        private void ParseSupportedPIDs(string response)
        {
            // The low byte of the request code is the range start: "0100" gives 0x00 and "0120"
            // gives 0x20.
            uint baseCode = Convert.ToUInt32(currentCode, 16) & 0xFF;
            bool more = false;
            // Only replies for this range count, and each answering ECU gets its own ECUList entry
            // keyed by its id.
            foreach (var (ecuId, data) in Messages(response, 0x41).Where(m => m.Data.Length >= 6 && m.Data[1] == baseCode))
            {
                ECU ecu = ECUList.FirstOrDefault(e => e.Id == ecuId);
                if (ecu == null)
                    ECUList.Add(ecu = new ECU { Id = ecuId });
                // The first bit, the most significant, stands for PID baseCode+1. With base 0x00
                // and first byte 0xBE (10111110), PIDs 01, 03, 04, 05, 06 and 07 are supported.
                uint bits = (uint)(data[2] << 24 | data[3] << 16 | data[4] << 8 | data[5]);
                for (int i = 0; i < 32; i++)
                {
                    if ((bits & (0x80000000U >> i)) == 0)
                        continue;
                    uint code = baseCode + (uint)i + 1;
                    // A PID reported twice for the same ECU is added only once.
                    if (ecu.SupportedPIDS.All(p => p.Code != code))
                        ecu.SupportedPIDS.Add(StandardPIDs.Create(code));
                }
                // The last bit says the next 32 PIDs have their own bitmap. If any ECU sets it,
                // the request for the next range is queued once, and nothing is queued beyond
                // 01E0.
                more |= (bits & 1) != 0;
            }
            if (more && baseCode < 0xE0)
                queue.Enqueue((DeviceRequestType.SupportedPIDs, $"01{baseCode + 0x20:X2}"));
            else
                Raise(new OBD2AdapterEventArgs { EventType = OBD2AdapterEventTypes.ECUList, dataObject = ECUList });
        }

        /// <summary>
        /// Names the O2 sensor PIDs by bank and sensor from the sensors-present bitmap.
        /// </summary>
        private void ParseO2Locations(string response)
        {
            bool fourBanks = CurrentRequest == DeviceRequestType.O2Locations1D;
            var message = Messages(response, 0x41).FirstOrDefault();
            if (message.Data == null || message.Data.Length < 3)
                return;
            // Byte A of the reply is the sensors-present bitmap.
            byte present = message.Data[2];
            foreach (PID pid in ECUList.SelectMany(e => e.SupportedPIDS))
            {
                // PIDs 14–1B, 24–2B and 34–3B map to an offset n of 0–7. PID 0x16 gives n = 2,
                // which is Bank 1 Sensor 3 for the 0113 reply and Bank 2 Sensor 1 for 011D.
                uint first = pid.Code switch { >= 0x14 and <= 0x1B => 0x14, >= 0x24 and <= 0x2B => 0x24, >= 0x34 and <= 0x3B => 0x34, _ => 0 };
                if (first == 0)
                    continue;
                int n = (int)(pid.Code - first);
                var location = fourBanks ? new O2Location { Bank = n / 2 + 1, Sensor = n % 2 + 1 } : new O2Location { Bank = n / 4 + 1, Sensor = n % 4 + 1 };
                // The PID is hidden when its sensor's bit is clear.
                pid.IsVisible = (present & (1 << n)) != 0;
                // Replaces the text "Sensor n+1"; a description without it is left as it is.
                pid.Description = pid.Description.Replace($"Sensor {n + 1}", $"Bank {location.Bank} Sensor {location.Sensor}");
            }
        }

        /// <summary>
        /// Indexed by the status byte: 2 gives "Closed loop" and 16 gives "Closed loop, feedback
        /// fault". Bytes past the end are shown in hex.
        /// </summary>
        private static readonly string[] FuelStatusText = { "", "Open loop, engine cold", "Closed loop", "", "Open loop, load or decel", "", "", "", "Open loop, system failure", "", "", "", "", "", "", "", "Closed loop, feedback fault" };

        private void ParseLivePID(string response)
        {
            // Accepts only a reply for the requested PID. Without one, an empty PIDResponse is
            // raised so the caller still gets an answer.
            var message = Messages(response, 0x41).FirstOrDefault(m => m.Data.Length >= 3 && m.Data[1] == CurrentLivePIDRequest);
            if (message.Data == null)
            {
                Raise(new OBD2AdapterEventArgs { EventType = OBD2AdapterEventTypes.PIDResponse, Data = Array.Empty<byte>() });
                return;
            }
            byte code = message.Data[1];
            // Four zero bytes are appended, so a formula reading bytes A–D never runs past a short
            // reply.
            byte[] d = message.Data[2..].Concat(new byte[4]).ToArray();
            object value;
            // PID 03 reports two fuel systems, from bytes A and B; a system is Active when its
            // byte is non-zero.
            if (code == 3)
                value = new[] { d[0], d[1] }.Select(s => new FuelSystemStatus { Active = s != 0, Status = s < FuelStatusText.Length ? FuelStatusText[s] : $"{s:X2}" }).ToArray();
            else
            {
                PID pid = StandardPIDs.Create(code);
                value = pid.Formula(d);
                // Only double results are converted, using the PID's metric unit.
                if (value is double metric)
                    value = UseMetric ? metric : StandardPIDs.ToEnglish(metric, pid.MetricUnitDescriptor);
            }
            // Data holds just the PID code, and the value travels in dataObject.
            Raise(new OBD2AdapterEventArgs { EventType = OBD2AdapterEventTypes.PIDResponse, Data = new[] { code }, dataObject = value });
        }

        private static readonly string[] CommonMonitors = { "Misfire", "Fuel System", "Components" };
        private static readonly string[] SparkMonitors = { "Catalyst", "Heated Catalyst", "Evaporative System", "Secondary Air System", "A/C Refrigerant", "Oxygen Sensor", "Oxygen Sensor Heater", "EGR/VVT System" };
        private static readonly string[] CompressionMonitors = { "NMHC Catalyst", "NOx/SCR Monitor", "", "Boost Pressure", "", "Exhaust Gas Sensor", "PM Filter", "EGR/VVT System" };

        /// <summary>
        /// Service 01 PID 01 (since DTCs cleared) or 41 (this drive cycle): the supported monitors
        /// with complete or incomplete, and for PID 01 the DTC count.
        /// </summary>
        public static List<ReadinessMonitor> ParseMonitors(byte[] data, out int dtcCount)
        {
            var results = new List<ReadinessMonitor>();
            // The bytes are 0x41, the PID, then A–D; the caller has already checked that all six
            // are there.
            byte a = data[2], b = data[3], c = data[4], d = data[5];
            // For PID 01 the DTC count is A's low 7 bits, so A = 0x83 gives 3; for other PIDs the
            // count is -1.
            dtcCount = data[1] == 0x01 ? a & 0x7F : -1;
            // Bit 3 of B picks the compression-ignition name table over the spark one.
            bool compression = (b & 0x08) != 0;
            // B's bits 0–2 mark supported monitors, and bits 4–6 set mean not complete. B = 0x17
            // gives Misfire incomplete, with Fuel System and Components complete.
            for (int i = 0; i < 3; i++)
                if ((b & (1 << i)) != 0)
                    results.Add(new ReadinessMonitor { Code = i + 1, Name = CommonMonitors[i], IsCompleted = (b & (0x10 << i)) == 0 });
            string[] names = compression ? CompressionMonitors : SparkMonitors;
            // C marks supported monitors and D incomplete ones; reserved, unnamed bits are
            // skipped. Codes run 10–17 for spark and 20–27 for compression.
            for (int i = 0; i < 8; i++)
                if ((c & (1 << i)) != 0 && names[i].Length > 0)
                    results.Add(new ReadinessMonitor { Code = (compression ? 20 : 10) + i, Name = names[i], IsCompleted = (d & (1 << i)) == 0 });
            return results;
        }

        private void ParseMonitorStatus(string response)
        {
            byte pid = CurrentRequest == DeviceRequestType.MonitorStatus ? (byte)0x01 : (byte)0x41;
            var message = Messages(response, 0x41).FirstOrDefault(m => m.Data.Length >= 6 && m.Data[1] == pid);
            if (message.Data == null)
                return;
            var results = ParseMonitors(message.Data, out int dtcCount);
            // Only the since-cleared PID 01 reports a DTC count.
            if (dtcCount >= 0)
                RaiseProperty("DTCCount", dtcCount);
            Raise(new OBD2AdapterEventArgs { EventType = OBD2AdapterEventTypes.PIDResponse, Data = new[] { pid }, mode06Results = results });
        }

        /// <summary>
        /// The VIN from a service 09 PID 02 reply, in CAN multi-frame or one-line-per-frame form;
        /// empty when there is none.
        /// </summary>
        public static string ParseVIN(string response)
        {
            // Takes every 0x49 0x02 message after its first three bytes, which in the
            // line-per-frame form drops each line's frame number.
            var bytes = Messages(response, 0x49).Where(m => m.Data.Length > 3 && m.Data[1] == 0x02).SelectMany(m => m.Data[3..]);
            // Zero padding and punctuation are dropped as non-alphanumeric characters.
            string vin = new string(bytes.Select(b => (char)b).Where(char.IsLetterOrDigit).ToArray());
            // Keeping the last 17 characters drops any extra text at the front.
            return vin.Length > 17 ? vin[^17..] : vin;
        }

        /// <summary>
        /// Trims each line, strips a trailing prompt and drops blank lines.
        /// </summary>
        private static IEnumerable<string> Lines(string response)
            => response.Split('\r', '\n').Select(l => l.Trim().TrimEnd(OBD2Device.PROMPT).Trim()).Where(l => l.Length > 0);

        /// <summary>
        /// Splits a reply into the messages of each ECU, joining multi-frame ones, and keeps those
        /// that answer the service whose reply byte is given. The ECU id is the CAN header when
        /// headers are on, else 0. Echo, status text and the adapter's messages are skipped.
        /// </summary>
        public static List<(uint EcuId, byte[] Data)> Messages(string response, byte serviceReply)
        {
            // Each frame holds the ECU id, the bytes collected so far and the declared length,
            // where 0 means not known.
            var frames = new List<(uint EcuId, List<byte> Data, int Length)>();
            foreach (string line in Lines(response ?? ""))
            {
                string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // An unspaced hex run of even length is split into byte pairs, so "410C1AF8"
                // becomes 41 0C 1A F8; three-character tokens stay whole.
                if (tokens.Length == 1 && tokens[0].Length > 3 && tokens[0].Length % 2 == 0)
                    tokens = Enumerable.Range(0, tokens[0].Length / 2).Select(i => tokens[0].Substring(i * 2, 2)).ToArray();
                // Lines with a non-hex token, such as "SEARCHING..." or "NO DATA", are skipped. An
                // echoed "0100" passes, but its first byte 01 fails the service filter at the end.
                if (!tokens.All(t => t.TrimEnd(':').All(Uri.IsHexDigit)))
                    continue;
                // Continuation lines of the form "0:" or "1:" extend the latest frame.
                if (tokens[0].EndsWith(':'))
                {
                    if (frames.Count > 0)
                        frames[^1].Data.AddRange(Bytes(tokens.Skip(1)));
                }
                else if (tokens.Length == 1 && tokens[0].Length == 3)
                    frames.Add((0, new List<byte>(), Convert.ToInt32(tokens[0], 16)));
                else if (tokens[0].Length == 3 && tokens.Length > 2)
                {
                    uint ecu = Convert.ToUInt32(tokens[0], 16);
                    byte pci = Convert.ToByte(tokens[1], 16);
                    // The PCI's high nibble gives the frame type. 0 is a single frame whose low
                    // nibble is its length. 1 is a first frame with a 12-bit length, so "7E8 10 14
                    // 49 02…" declares 20 bytes. 2 is a consecutive frame, appended to that ECU's
                    // latest frame and dropped if there is none.
                    switch (pci >> 4)
                    {
                        case 0:
                            frames.Add((ecu, Bytes(tokens.Skip(2).Take(pci)).ToList(), pci));
                            break;
                        case 1:
                            frames.Add((ecu, Bytes(tokens.Skip(3)).ToList(), (pci & 0x0F) << 8 | Convert.ToByte(tokens[2], 16)));
                            break;
                        case 2:
                            frames.LastOrDefault(f => f.EcuId == ecu).Data?.AddRange(Bytes(tokens.Skip(2)));
                            break;
                    }
                }
                else
                    frames.Add((0, Bytes(tokens).ToList(), 0));
            }
            // Data is cut to the declared length to drop padding, and only messages that begin
            // with the requested service reply byte are kept.
            return frames.Select(f => (f.EcuId, f.Length > 0 && f.Data.Count > f.Length ? f.Data.Take(f.Length).ToArray() : f.Data.ToArray()))
                .Where(f => f.Item2.Length > 0 && f.Item2[0] == serviceReply).ToList();
        }

        private static IEnumerable<byte> Bytes(IEnumerable<string> tokens) => tokens.Select(t => Convert.ToByte(t, 16));
    }
}
