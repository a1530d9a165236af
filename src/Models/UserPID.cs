namespace OS.OBDII.Models
{
    /// <summary>
    /// A PID the user defines: the request sent to the vehicle (service and PID in hex, e.g.
    /// 010C or 22F190), an optional header, and the rule from the reply's data bytes to a value:
    /// the first ByteCount bytes read as one number (A*256+B for two), times Scale, plus Offset.
    /// </summary>
    public class UserPID : PID
    {
        private string request = string.Empty, header = string.Empty;

        public UserPID(uint id) : base(id, "New PID", string.Empty, typeof(double), null)
        {
            ByteCount = 1;
            Scale = 1;
        }

        public string Request { get => request; set { request = (value ?? string.Empty).Trim().ToUpperInvariant(); UpdateDescription(); } }

        public string Header { get => header; set => header = (value ?? string.Empty).Trim().ToUpperInvariant(); }

        public string UnitName
        {
            get => MetricUnitDescriptor;
            set => MetricUnitDescriptor = EnglishUnitDescriptor = value ?? string.Empty;
        }

        public int ByteCount { get; set; }

        public double Scale { get; set; }

        public double Offset { get; set; }

        public void UpdateDescription() => Description = $"{Name} ({Request})";

        /// <summary>
        /// The request's bytes, or null when it is not whole hex bytes.
        /// </summary>
        public byte[] RequestBytes()
        {
            try
            {
                return Request.Length >= 2 && Request.Length % 2 == 0 ? Convert.FromHexString(Request) : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The value from one reply message (the service reply byte, the PID bytes echoed, then
        /// the data), or null when the reply is too short.
        /// </summary>
        public double? Evaluate(byte[] reply)
        {
            int start = RequestBytes()?.Length ?? int.MaxValue;
            if (reply == null || ByteCount < 1 || reply.Length < start + ByteCount)
                return null;
            double raw = 0;
            for (int i = 0; i < ByteCount; i++)
                raw = raw * 256 + reply[start + i];
            return raw * Scale + Offset;
        }
    }
}
