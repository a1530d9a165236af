/*
 * Builds PID objects for service 01 codes. A table maps each code to its names, metric and English
 * unit labels, metric range, decimals and formula, and a helper builds the three ranges of oxygen
 * sensor codes. Create checks the oxygen ranges first and then the table. Any other code gets a
 * placeholder PID, marked neither supportable nor plottable, whose value is the raw bytes. English
 * range bounds come from converting the metric bounds with ToEnglish.
 */
namespace OS.OBDII.Models
{
    /// <summary>
    /// The service 01 PIDs the app knows: the rule from the reply's bytes (A = d[0], B = d[1]...)
    /// to a metric value, its units and its range.
    /// </summary>
    public static class StandardPIDs
    {
        private record Definition(string Name, string Description, string Metric, string English, double Min, double Max, Func<byte[], object> Formula, int Decimals = 0, bool CanPlot = true);

        /// <summary>
        /// A two-byte big-endian word, A*256+B. It is a double, so the later divisions don't
        /// truncate: A=0x1A and B=0xF8 give 6904, and RPM gives 6904/4 = 1726.
        /// </summary>
        private static double Word(byte[] d) => d[0] * 256 + d[1];

        /// <summary>
        /// Examples from the formulas: coolant byte 90 gives 50 °C, and a fuel trim byte of 128
        /// gives 0% while 0 gives -100%. Each formula reads at most the first two bytes.
        /// </summary>
        private static readonly Dictionary<uint, Definition> Table = new()
        {
            [0x03] = new("FuelSystemStatus", "Fuel System Status", "", "", 0, 0, d => d, CanPlot: false),
            [0x04] = new("EngineLoad", "Calculated Engine Load", "%", "%", 0, 100, d => d[0] * 100.0 / 255, 1),
            [0x05] = new("CoolantTemp", "Engine Coolant Temperature", "°C", "°F", -40, 215, d => d[0] - 40.0),
            [0x06] = new("STFT1", "Short Term Fuel Trim Bank 1", "%", "%", -100, 99.2, d => (d[0] - 128) * 100.0 / 128, 1),
            [0x07] = new("LTFT1", "Long Term Fuel Trim Bank 1", "%", "%", -100, 99.2, d => (d[0] - 128) * 100.0 / 128, 1),
            [0x08] = new("STFT2", "Short Term Fuel Trim Bank 2", "%", "%", -100, 99.2, d => (d[0] - 128) * 100.0 / 128, 1),
            [0x09] = new("LTFT2", "Long Term Fuel Trim Bank 2", "%", "%", -100, 99.2, d => (d[0] - 128) * 100.0 / 128, 1),
            [0x0A] = new("FuelPressure", "Fuel Pressure", "kPa", "psi", 0, 765, d => d[0] * 3.0),
            [0x0B] = new("MAP", "Intake Manifold Absolute Pressure", "kPa", "psi", 0, 255, d => (double)d[0]),
            [0x0C] = new("RPM", "Engine RPM", "rpm", "rpm", 0, 16383.75, d => Word(d) / 4),
            [0x0D] = new("Speed", "Vehicle Speed", "km/h", "mph", 0, 255, d => (double)d[0]),
            [0x0E] = new("TimingAdvance", "Timing Advance", "°", "°", -64, 63.5, d => d[0] / 2.0 - 64, 1),
            [0x0F] = new("IntakeTemp", "Intake Air Temperature", "°C", "°F", -40, 215, d => d[0] - 40.0),
            [0x10] = new("MAF", "Mass Air Flow Rate", "g/s", "lb/min", 0, 655.35, d => Word(d) / 100, 2),
            [0x11] = new("Throttle", "Throttle Position", "%", "%", 0, 100, d => d[0] * 100.0 / 255, 1),
            [0x1F] = new("RunTime", "Run Time Since Engine Start", "s", "s", 0, 65535, d => Word(d)),
            [0x21] = new("DistanceMIL", "Distance Traveled With MIL On", "km", "mi", 0, 65535, d => Word(d)),
            [0x2F] = new("FuelLevel", "Fuel Tank Level Input", "%", "%", 0, 100, d => d[0] * 100.0 / 255, 1),
            [0x31] = new("DistanceCleared", "Distance Traveled Since Codes Cleared", "km", "mi", 0, 65535, d => Word(d)),
            [0x33] = new("Baro", "Barometric Pressure", "kPa", "psi", 0, 255, d => (double)d[0]),
            [0x42] = new("ModuleVoltage", "Control Module Voltage", "V", "V", 0, 65.535, d => Word(d) / 1000, 2),
            [0x46] = new("AmbientTemp", "Ambient Air Temperature", "°C", "°F", -40, 215, d => d[0] - 40.0),
            [0x5C] = new("OilTemp", "Engine Oil Temperature", "°C", "°F", -40, 210, d => d[0] - 40.0),
        };

        /// <summary>
        /// Converts a metric value to the English unit named.
        /// </summary>
        public static double ToEnglish(double value, string metricUnit) => metricUnit switch
        {
            "°C" => value * 9 / 5 + 32,
            "km/h" or "km" => value * 0.621371,
            "kPa" => value * 0.145038,
            "g/s" => value * 0.132277,
            _ => value,
        };

        /// <summary>
        /// A new PID object for the code. Codes the app can't show live (support bitmaps,
        /// monitor status, sensor locations, unknown PIDs) are not supportable.
        /// </summary>
        public static PID Create(uint code)
        {
            // Codes 0x14 to 0x1B are sensors 1 to 8, so 0x16 gives "O2 Sensor 3 Voltage". Volts
            // are A/200 (0 to 1.275), and the trim uses the same centring on 128 as the fuel
            // trims.
            if (code >= 0x14 && code <= 0x1B)
                return O2(code, $"O2 Sensor {code - 0x13} Voltage", 0, 1.275, d => new O2PID { Volts = d[0] / 200.0, TrimPercent = (d[1] - 128) * 100.0 / 128 });
            // Ratio is AB*2/65536 and volts are CD*8/65536, so these formulas read four bytes.
            if (code >= 0x24 && code <= 0x2B)
                return O2(code, $"O2 Sensor {code - 0x23} Wide Range Voltage", 0, 8, d => new O2WidePIDVolts { Ratio = Word(d) * 2 / 65536, Volts = (d[2] * 256 + d[3]) * 8.0 / 65536 });
            // Current is CD/256 - 128, which gives -128 to just under 128 mA.
            if (code >= 0x34 && code <= 0x3B)
                return O2(code, $"O2 Sensor {code - 0x33} Wide Range Current", -128, 128, d => new O2WidePIDmA { Ratio = Word(d) * 2 / 65536, mA = (d[2] * 256 + d[3]) / 256.0 - 128 });
            // ValueType comes from running the formula on four zero bytes and taking the type of
            // the result, for example double for RPM or byte[] for FuelSystemStatus. English
            // bounds are converted, so coolant -40 to 215 °C becomes -40 to 419 °F, while units
            // such as "%" stay as they are.
            if (Table.TryGetValue(code, out var def))
                return new PID(code, def.Name, def.Description, def.Formula(new byte[4]).GetType(), def.Formula)
                {
                    MetricUnitDescriptor = def.Metric,
                    EnglishUnitDescriptor = def.English,
                    Range = new PidRange { Minimum_Metric = def.Min, Maximum_Metric = def.Max, Minimum_English = ToEnglish(def.Min, def.Metric), Maximum_English = ToEnglish(def.Max, def.Metric) },
                    DecimalPlaces = def.Decimals,
                    CanPlot = def.CanPlot,
                };
            // The fallback for codes outside the table and the O2 ranges: 0x01, for example,
            // becomes "PID01", with its raw bytes as the value.
            return new PID(code, $"PID{code:X2}", $"PID {code:X2}", typeof(byte[]), d => d) { IsSupportable = false, CanPlot = false };
        }

        /// <summary>
        /// Named "O2S" plus the hex code, for example "O2S24". Codes from 0x34 are the current
        /// range and get "mA"; lower ones get "V". The range is the same in both unit systems, with
        /// three decimals.
        /// </summary>
        private static PID O2(uint code, string description, double min, double max, Func<byte[], object> formula)
            => new PID(code, $"O2S{code:X2}", description, typeof(double), formula)
            {
                MetricUnitDescriptor = code >= 0x34 ? "mA" : "V",
                EnglishUnitDescriptor = code >= 0x34 ? "mA" : "V",
                Range = new PidRange { Minimum_Metric = min, Maximum_Metric = max, Minimum_English = min, Maximum_English = max },
                DecimalPlaces = 3,
            };
    }
}
