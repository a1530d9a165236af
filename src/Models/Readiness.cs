namespace OS.OBDII.Models
{
    /// <summary>
    /// One I/M readiness monitor as the grid shows it.
    /// </summary>
    public class ReadinessMonitor
    {
        public int Code { get; set; }

        public string Name { get; set; } = string.Empty;

        public bool IsCompleted { get; set; }

        /// <summary>
        /// The code of a monitor this one stands in for, or -1.
        /// </summary>
        public int SiblingCode { get; set; } = -1;

        public string Status => IsCompleted ? "Complete" : "Incomplete";
    }

    /// <summary>
    /// The monitors of one readiness reply.
    /// </summary>
    public class Readiness
    {
        public List<ReadinessMonitor> MonitorTestList { get; } = new List<ReadinessMonitor>();
    }
}
