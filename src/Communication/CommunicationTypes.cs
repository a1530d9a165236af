namespace OS.OBDII.Communication
{
    /// <summary>
    /// Events of the channel. The view models were written at different times and name the same
    /// event differently, so the names they share are aliases.
    /// </summary>
    public enum CommunicationEvents
    {
        ConnectionOpen,
        Connected = ConnectionOpen,
        Open = ConnectionOpen,
        ConnectionClosed,
        Disconnected = ConnectionClosed,
        Close = ConnectionClosed,
        NotConnected,
        Error = NotConnected,
        CantConnectToDevice = NotConnected,
        DataReceived,
        Data = DataReceived,
        DataIn,
        ChannelInfoReceived,
        DeviceRequest,
    }

    public delegate Task ChannelEventHandler(object sender, ChannelEventArgs e);

    public class ChannelEventArgs : EventArgs
    {
        public CommunicationEvents Event { get; set; }

        /// <summary>
        /// The bytes received, for DataReceived.
        /// </summary>
        public byte[] data { get; set; } = Array.Empty<byte>();

        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// The request sets each view model runs through the adapter.
    /// </summary>
    public enum QueueSets
    {
        None,
        resetAdapter,
        AdapterReset = resetAdapter,
        Monitor = resetAdapter,
        macr,
        Initialize,
        InitializeAdapter,
        getDeviceIdentifier,
        getSystemProtocol,
        getSuportedPIDS,
        getO2Bank1S13,
        getO2Bank2S1D,
        normal,
        Mode06_DTCsClear,
        Mode06_DriveCycle,
        Snapshot,
    }

    /// <summary>
    /// One step of a queue. Each view model names the ELM327 steps its own way; the names that
    /// mean the same command are aliases.
    /// </summary>
    public enum DeviceRequestType
    {
        None = -1,
        unknown = None,
        ResetELM,
        EchoOff,
        LinefeedsOff,
        HeadersOff,
        requestCanHeader,
        requestModuleId,
        RequestDefaultData = requestModuleId,
        AT_SH_SetHeader = requestModuleId,
        requestCanPriority,
        requestEffectiveCANID,
        SetProtocol = requestEffectiveCANID,
        AT_SP_SetCANBaudRate = requestEffectiveCANID,
        vehicleReadinessA1,
        SetTimeout = vehicleReadinessA1,
        PID_33_TEST_CAN_2 = vehicleReadinessA1,
        Protocol,
        ProtocolDescription,
        SupportedPIDs,
        O2Locations13,
        O2Locations1D,
        MonitorStatus,
        MonitorStatusThisCycle,
        DistanceWithMIL,
        DistanceSinceCleared,
        PID_09_VINCALID,
        spn,
    }

    public enum OBD2AdapterEventTypes
    {
        PIDResponse,
        FreezeFrameResponse,
        InfoResponse,
        ECUList,
        ECUListRefresh,
        VINRefresh,
        PropertyChanged,
        CommError,
        NoResponseFromDevice,
    }

    public delegate void OBD2AdapterEventHandler(object sender, OBD2AdapterEventArgs e);

    public class OBD2AdapterEventArgs : EventArgs
    {
        public OBD2AdapterEventTypes EventType { get; set; }

        /// <summary>
        /// For PIDResponse: the PID code first.
        /// </summary>
        public byte[] Data { get; set; }

        public object dataObject { get; set; }

        public string propertyName { get; set; }

        public string Description { get; set; }

        public List<Models.ReadinessMonitor> mode06Results { get; set; }
    }
}
