/*
 * Models an OBD-II service 01 PID. IPid is the surface bindings use, and PID holds the definition,
 * formula and last value and raises PropertyChanged so bound rows refresh. OutputString joins
 * Name, the value and the unit label of the unit system chosen in AppShellModel. The small value
 * classes hold composite results that some formulas return, and ECU groups the PIDs one module
 * supports.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OS.OBDII.ViewModels;

namespace OS.OBDII.Models
{
    public interface IPid : INotifyPropertyChanged
    {
        uint Code { get; }
        string Name { get; set; }
        string Description { get; set; }
        object Value { get; set; }
        Type ValueType { get; set; }
        string MetricUnitDescriptor { get; set; }
        string EnglishUnitDescriptor { get; set; }
        int DecimalPlaces { get; set; }
        bool CanPlot { get; set; }
        bool IsSelected { get; set; }
        bool Active { get; set; }
        bool IsFilterable { get; set; }
        int ResponseByteCount { get; set; }
        PidRange Range { get; set; }
        string OutputString { get; }
    }

    public class PidRange
    {
        public double Minimum_Metric { get; set; }
        public double Maximum_Metric { get; set; }
        public double Minimum_English { get; set; }
        public double Maximum_English { get; set; }
    }

    /// <summary>
    /// A service 01 PID: what it is, its units and the rule that turns the reply's data bytes
    /// (A, B, C...) into a metric value.
    /// </summary>
    public class PID : IPid
    {
        /// <summary>
        /// The unit labels start empty rather than null, so OutputString never prints "null" for
        /// them.
        /// </summary>
        private string name, description, metricUnits = string.Empty, englishUnits = string.Empty;
        private object value;
        private bool isSelected, active;

        /// <summary>
        /// Formula turns a reply's data bytes into the value; ValueType records that value's type.
        /// </summary>
        public PID(uint code, string name, string description, Type valueType, Func<byte[], object> formula, bool active = true)
        {
            Code = code;
            this.name = name;
            this.description = description;
            ValueType = valueType;
            Formula = formula;
            this.active = active;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public uint Code { get; }

        public Func<byte[], object> Formula { get; }

        /// <summary>
        /// Also raises OutputString, because the output text begins with Name.
        /// </summary>
        public string Name { get => name; set { name = value; OnPropertyChanged(); OnPropertyChanged(nameof(OutputString)); } }

        public string Description { get => description; set { description = value; OnPropertyChanged(); } }

        /// <summary>
        /// Raises both Value and OutputString, so plots and text rows bound to either refresh.
        /// </summary>
        public object Value { get => value; set { this.value = value; OnPropertyChanged(); OnPropertyChanged(nameof(OutputString)); } }

        public Type ValueType { get; set; }

        /// <summary>
        /// Only OutputString is raised, because the label appears only there.
        /// </summary>
        public string MetricUnitDescriptor { get => metricUnits; set { metricUnits = value; OnPropertyChanged(nameof(OutputString)); } }

        public string EnglishUnitDescriptor { get => englishUnits; set { englishUnits = value; OnPropertyChanged(nameof(OutputString)); } }

        public int DecimalPlaces { get; set; }

        public bool CanPlot { get; set; } = true;

        /// <summary>
        /// Writing the value it already holds raises nothing.
        /// </summary>
        public bool IsSelected { get => isSelected; set { if (isSelected == value) return; isSelected = value; OnPropertyChanged(); } }

        public bool Active { get => active; set { active = value; OnPropertyChanged(); } }

        public bool IsFilterable { get; set; }

        public int ResponseByteCount { get; set; } = 1;

        /// <summary>
        /// When no definition supplies a range, 0 to 100 is used in both unit systems.
        /// </summary>
        public PidRange Range { get; set; } = new PidRange { Minimum_Metric = 0, Maximum_Metric = 100, Minimum_English = 0, Maximum_English = 100 };

        /// <summary>
        /// False for PIDs that describe the vehicle rather than give a live value (bitmaps,
        /// monitor status, sensor locations).
        /// </summary>
        public bool IsSupportable { get; set; } = true;

        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// UseMetric is read on every call, so the label follows the current setting.
        /// </summary>
        public string Units => AppShellModel.Instance.UseMetric ? MetricUnitDescriptor : EnglishUnitDescriptor;

        /// <summary>
        /// Null shows just the name. A double is rounded to DecimalPlaces, for example RPM 1726.0
        /// with 0 decimals gives "RPM: 1726 rpm". TrimEnd drops the trailing space when Units is
        /// empty.
        /// </summary>
        public string OutputString => Value switch
        {
            null => Name,
            double d => $"{Name}: {Math.Round(d, DecimalPlaces).ToString($"F{DecimalPlaces}")} {Units}".TrimEnd(),
            _ => $"{Name}: {Value} {Units}".TrimEnd(),
        };
    }

    public class FuelSystemStatus
    {
        public bool Active { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Makes OutputString show the status text for this value.
        /// </summary>
        public override string ToString() => Status;
    }

    public class O2PID
    {
        public double Volts { get; set; }
        public double TrimPercent { get; set; }
    }

    public class O2WidePIDVolts
    {
        public double Ratio { get; set; }
        public double Volts { get; set; }
    }

    public class O2WidePIDmA
    {
        public double Ratio { get; set; }
        public double mA { get; set; }
    }

    public class O2Location
    {
        public int Bank { get; set; }
        public int Sensor { get; set; }
    }

    /// <summary>
    /// One control module that answered, by its CAN id, and the PIDs it supports.
    /// </summary>
    public class ECU
    {
        public uint Id { get; set; }
        public List<PID> SupportedPIDS { get; } = new List<PID>();
    }
}
