// Stand-in for LibreHardwareMonitorLib, which NuGet does not serve here. It holds only what
// OblepihaHw calls and reads the hardware the way Linux shows it: the hwmon sysfs tree in
// HWMON_ROOT, else /sys/class/hwmon, and /proc/stat for the CPU load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Reads hwmon chips from the sysfs tree into Cpu hardware or SuperIO sub-hardware under one
    /// Motherboard, with each sensor refreshed by Update from its file and CPU load taken from
    /// /proc/stat; these enums hold only the members that this needs, far fewer than the library's.
    /// </summary>
    public enum HardwareType { Motherboard, SuperIO, Cpu }

    public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control }

    public enum ControlMode { Undefined, Software, Default }

    public interface IHardware
    {
        string Identifier { get; }
        string Name { get; }
        HardwareType HardwareType { get; }
        IList<ISensor> Sensors { get; }
        IList<IHardware> SubHardware { get; }
        void Update();
    }

    public interface ISensor
    {
        string Identifier { get; }
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        IControl Control { get; }
    }

    public interface IControl
    {
        ControlMode ControlMode { get; }
        float MinSoftwareValue { get; }
        float MaxSoftwareValue { get; }
        float SoftwareValue { get; }
        void SetSoftware(float value);
        void SetDefault();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        /// <summary>
        /// coretemp and k10temp chips become Cpu hardware; every other chip is SuperIO
        /// sub-hardware of one Motherboard.
        /// </summary>
        public void Open()
        {
            var root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
            Chip board = null;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                var name = Chip.Text(Path.Combine(dir, "name"), Path.GetFileName(dir));
                var cpu = name == "coretemp" || name == "k10temp";
                // Only the Cpu and Motherboard flags are read here, so the GPU, memory, storage,
                // network, controller, PSU and battery flags open nothing, unlike in the library.
                if (!(cpu ? IsCpuEnabled : IsMotherboardEnabled)) continue;
                var chip = new Chip(dir, name, cpu ? HardwareType.Cpu : HardwareType.SuperIO);
                if (cpu) { Hardware.Add(chip); continue; }
                if (board == null) Hardware.Add(board = new Chip(null, "Motherboard", HardwareType.Motherboard));
                board.SubHardware.Add(chip);
            }
        }

        /// <summary>
        /// Close does nothing here, whereas the library's Close releases the hardware it opened.
        /// </summary>
        public void Close() { }
    }

    internal class Chip : IHardware
    {
        private static readonly string[] Prefixes = { "temp", "fan", "in", "freq", "pwm" };
        private static readonly SensorType[] Types =
            { SensorType.Temperature, SensorType.Fan, SensorType.Voltage, SensorType.Clock, SensorType.Control };
        private static readonly float[] Scales = { 1000, 1, 1000, 1e6f, (float)Control.PwmPerPercent };
        private static readonly Regex FileName = new Regex(@"^(" + string.Join("|", Prefixes) + @")(\d+)(_input)?$");
        private long busy, total;

        public Chip(string dir, string name, HardwareType type)
        {
            Name = name;
            HardwareType = type;
            Identifier = dir == null ? "/motherboard" : "/hwmon/" + Path.GetFileName(dir);
            if (dir == null) return;
            foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                var m = FileName.Match(Path.GetFileName(file));
                if (!m.Success || m.Groups[3].Success == (m.Groups[1].Value == "pwm")) continue;
                var i = Array.IndexOf(Prefixes, m.Groups[1].Value);
                var n = m.Groups[2].Value;
                var label = Text(Path.Combine(dir, Prefixes[i] + n + "_label"), Types[i] + " #" + n);
                Sensors.Add(new Sensor(Identifier + "/" + Types[i].ToString().ToLowerInvariant() + "/" + n,
                    label, Types[i], file, Scales[i]) { Control = Types[i] == SensorType.Control ? new Control(file) : null });
            }
            // Only a total load sensor is added here, whereas the library's CPU hardware also has
            // a load sensor for each core.
            if (type == HardwareType.Cpu) Sensors.Add(new Sensor(Identifier + "/load/0", "CPU Total", SensorType.Load, null, 1));
        }

        public string Identifier { get; }
        public string Name { get; }
        public HardwareType HardwareType { get; }
        public IList<ISensor> Sensors { get; } = new List<ISensor>();
        public IList<IHardware> SubHardware { get; } = new List<IHardware>();

        public void Update()
        {
            foreach (Sensor s in Sensors)
                s.Value = s.File == null ? Load() : Number(s.File) / s.Scale;
        }

        /// <summary>The busy share of all CPU time since the previous call, since boot at the first.</summary>
        private float? Load()
        {
            try
            {
                var t = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Take(8).Select(long.Parse).ToArray();
                long all = t.Sum(), work = all - t[3] - t[4];
                var share = 100f * (work - busy) / (all - total);
                busy = work;
                total = all;
                return share;
            }
            catch { return null; }
        }

        internal static string Text(string path, string fallback)
        {
            try { return File.ReadAllText(path).Trim(); } catch { return fallback; }
        }

        internal static float? Number(string path)
        {
            float v;
            return float.TryParse(Text(path, null), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (float?)null;
        }
    }

    internal class Sensor : ISensor
    {
        public readonly string File;
        public readonly float Scale;

        public Sensor(string id, string name, SensorType type, string file, float scale)
        {
            Identifier = id;
            Name = name;
            SensorType = type;
            File = file;
            Scale = scale;
        }

        public string Identifier { get; }
        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
        public IControl Control { get; set; }
    }

    /// <summary>A pwmN file: 0-255 on disk, percent here; pwmN_enable 1 is manual.</summary>
    internal class Control : IControl
    {
        internal const double PwmPerPercent = 2.55;
        private readonly string pwm, pwmAtOpen, enableAtOpen;

        public Control(string pwm)
        {
            this.pwm = pwm;
            pwmAtOpen = Chip.Text(pwm, null);
            enableAtOpen = Chip.Text(pwm + "_enable", null);
        }

        public ControlMode ControlMode { get; private set; } = ControlMode.Default;
        public float MinSoftwareValue => 0;
        public float MaxSoftwareValue => 100;
        public float SoftwareValue { get; private set; }

        public void SetSoftware(float value)
        {
            File.WriteAllText(pwm + "_enable", "1");
            File.WriteAllText(pwm, ((int)Math.Round(value * PwmPerPercent)).ToString(CultureInfo.InvariantCulture));
            ControlMode = ControlMode.Software;
            SoftwareValue = value;
        }

        public void SetDefault()
        {
            if (pwmAtOpen != null) File.WriteAllText(pwm, pwmAtOpen);
            if (enableAtOpen != null) File.WriteAllText(pwm + "_enable", enableAtOpen);
            ControlMode = ControlMode.Default;
        }
    }
}
