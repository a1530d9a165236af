/*
 * Describes the ELM327 adapter for the rest of the code: the command code and description for each
 * request type, the prompt character, and the adapter's own error texts. CreateRequest turns a
 * request type and argument into the text sent, falling back to the service number for types not
 * in the table. CheckForDongleMessages scans a reply for the adapter's complaints before callers
 * parse it. SystemProtocolID is static and shared, and OBD2DeviceAdapter sets it when it parses
 * the protocol reply.
 */
using System.Text.RegularExpressions;

namespace OS.OBDII.Communication
{
    public class ELM327Command
    {
        public ELM327Command(string code, string description)
        {
            Code = code;
            Description = description;
        }

        public string Code { get; }
        public string Description { get; }
    }

    /// <summary>
    /// The ELM327 chip: its commands, its prompt and its own messages.
    /// </summary>
    public static class OBD2Device
    {
        /// <summary>
        /// The ELM327 prints this prompt when it is ready for the next command, so a whole reply is
        /// the text received up to it.
        /// </summary>
        public const char PROMPT = '>';

        /// <summary>
        /// Service numbers as the requests spell them; [0] is current data.
        /// </summary>
        public static readonly string[] ServiceModes = { "01", "02", "03", "04", "05", "06", "07", "08", "09", "0A" };

        /// <summary>
        /// The protocol number the adapter reported (ATDPN), 0 while unknown.
        /// </summary>
        public static int SystemProtocolID { get; set; }

        /// <summary>
        /// The enum aliases share keys, so SetProtocol and AT_SP_SetCANBaudRate both give "ATSP".
        /// The spn entry is the bare service "01"; a live request adds the PID as its argument.
        /// </summary>
        public static readonly Dictionary<DeviceRequestType, ELM327Command> ELM327CommandDictionary = new()
        {
            [DeviceRequestType.ResetELM] = new("ATZ", "Reset all"),
            [DeviceRequestType.EchoOff] = new("ATE0", "Echo off"),
            [DeviceRequestType.LinefeedsOff] = new("ATL0", "Linefeeds off"),
            [DeviceRequestType.HeadersOff] = new("ATH0", "Headers off"),
            [DeviceRequestType.requestCanHeader] = new("ATH1", "Headers on"),
            [DeviceRequestType.requestModuleId] = new("ATSH", "Set header"),
            [DeviceRequestType.requestCanPriority] = new("ATCP", "Set CAN priority"),
            [DeviceRequestType.requestEffectiveCANID] = new("ATSP", "Set protocol"),
            [DeviceRequestType.vehicleReadinessA1] = new("ATST", "Set timeout"),
            [DeviceRequestType.Protocol] = new("ATDPN", "Describe protocol by number"),
            [DeviceRequestType.ProtocolDescription] = new("ATDP", "Describe protocol"),
            [DeviceRequestType.SupportedPIDs] = new("0100", "Supported PIDs"),
            [DeviceRequestType.O2Locations13] = new("0113", "O2 sensors present, 2 banks"),
            [DeviceRequestType.O2Locations1D] = new("011D", "O2 sensors present, 4 banks"),
            [DeviceRequestType.MonitorStatus] = new("0101", "Monitor status since DTCs cleared"),
            [DeviceRequestType.MonitorStatusThisCycle] = new("0141", "Monitor status this drive cycle"),
            [DeviceRequestType.DistanceWithMIL] = new("0121", "Distance traveled with MIL on"),
            [DeviceRequestType.DistanceSinceCleared] = new("0131", "Distance traveled since codes cleared"),
            [DeviceRequestType.PID_09_VINCALID] = new("0902", "Vehicle identification number"),
            [DeviceRequestType.spn] = new("01", "Current data"),
        };

        /// <summary>
        /// Matched as substrings of the upper-cased reply; if several appear, the first in this
        /// array is reported.
        /// </summary>
        private static readonly string[] DongleMessages =
        {
            "UNABLE TO CONNECT", "CAN ERROR", "BUS ERROR", "BUS BUSY", "FB ERROR", "DATA ERROR",
            "BUFFER FULL", "ACT ALERT", "LV RESET", "LP ALERT", "STOPPED",
        };

        /// <summary>
        /// Finds the adapter's own messages in a reply. NO DATA counts only when asked for, since
        /// a PID the vehicle skips is no failure while polling.
        /// </summary>
        public static bool CheckForDongleMessages(string response, out string message, bool noDataIsMessage = false)
        {
            message = string.Empty;
            if (string.IsNullOrEmpty(response))
                return false;
            string text = response.ToUpperInvariant();
            // Covers "BUS INIT:" followed by any dots or spaces and then ERROR. It is tested
            // first, so the matched text itself becomes the message.
            Match busInit = Regex.Match(text, @"BUS INIT:[\s.]*ERROR");
            if (busInit.Success)
                message = busInit.Value;
            else if (DongleMessages.FirstOrDefault(text.Contains) is string found)
                message = found;
            else if (noDataIsMessage && text.Contains("NO DATA"))
                message = "NO DATA";
            else if (text.Split('\r', '\n').Any(line => line.Trim().Trim(PROMPT).Trim() == "?"))
                message = "Command not understood (?)";
            return message.Length > 0;
        }

        /// <summary>
        /// Builds one request: the command's code followed by its argument.
        /// </summary>
        public static string CreateRequest(string serviceMode, DeviceRequestType requestType, bool addReturn, string argument)
        {
            // CreateRequest("01", spn, true, "0C") gives "010C\r". A type with no table entry,
            // such as None, uses serviceMode instead: CreateRequest("09", None, false, "02") gives
            // "0902".
            string code = ELM327CommandDictionary.TryGetValue(requestType, out var command) ? command.Code : serviceMode;
            return $"{code}{argument}{(addReturn ? "\r" : string.Empty)}";
        }
    }
}
