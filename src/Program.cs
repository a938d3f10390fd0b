/*
 * Runs a line-based command loop on stdin that reports sensor readings as JSON and lets the caller
 * set or reset fan controls through LibreHardwareMonitor, writing exactly one JSON object per line
 * to stdout. Main opens the Computer and dispatches list, set, default and quit. List walks the
 * hardware tree and rebuilds the controls map, which Set and Default reach through Find. Set
 * records every written control in touched, and Restore returns those controls to default and
 * closes the Computer. All shared state is guarded by gate, and --dry makes set and default answer
 * without writing to hardware.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace OblepihaHw
{
    // Одна запись о железе и одна строка stdout на ответ — протокол проще и надёжнее сырого вывода сенсоров.
    // Всё, что вкрутили вентилю, при любом выходе возвращается в авто: управление материнской платой
    // удерживается только пока процесс жив.
    internal static class Program
    {
        /// <summary>
        /// Restore sets this to null, so any later Restore call returns straight away and a second
        /// restore does nothing.
        /// </summary>
        private static Computer pc;
        private static bool dry;
        private static readonly object gate = new object();
        /// <summary>
        /// Keyed by sensor identifier string and filled only by List, so it reflects the hardware
        /// as of the last listing.
        /// </summary>
        private static readonly Dictionary<string, ISensor> controls = new Dictionary<string, ISensor>();
        /// <summary>
        /// Identifiers this process has written a software value to and not yet returned to
        /// default.
        /// </summary>
        private static readonly HashSet<string> touched = new HashSet<string>();

        private static int Main(string[] args)
        {
            dry = Array.IndexOf(args, "--dry") >= 0;
            Console.OutputEncoding = new UTF8Encoding(false);
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // Covers exits without a quit command; it is harmless after quit because Restore has
            // already cleared pc.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Restore();

            pc = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsMemoryEnabled = false,
                IsStorageEnabled = false,
                IsNetworkEnabled = false,
                IsPsuEnabled = true,
                IsBatteryEnabled = false,
            };
            // A failed open is reported but the loop still runs, and later commands answer with
            // whatever error they hit.
            try { pc.Open(); } catch (Exception e) { Out("{\"ok\":false,\"error\":" + Str("open: " + e.Message) + "}"); }

            // --once prints a single listing and exits without reading any commands.
            if (Array.IndexOf(args, "--once") >= 0) { Out(List()); Restore(); return 0; }

            string line;
            while ((line = input.ReadLine()) != null)
            {
                // For example, "set ID 40" splits into three parts, and blank lines produce no
                // parts and are skipped.
                var p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                try
                {
                    switch (p[0])
                    {
                        case "list": Out(List()); break;
                        // Missing arguments become empty strings, so "set" alone fails the float
                        // parse with "bad value".
                        case "set": Out(Set(p.Length > 1 ? p[1] : "", p.Length > 2 ? p[2] : "")); break;
                        case "default": Out(Default(p.Length > 1 ? p[1] : "")); break;
                        // Restore runs before the reply, so a caller that sees ok knows the fans
                        // are already back on automatic control.
                        case "quit": Restore(); Out("{\"ok\":true}"); return 0;
                        default: Out("{\"ok\":false,\"error\":\"unknown command\"}"); break;
                    }
                }
                catch (Exception e) { Out("{\"ok\":false,\"error\":" + Str(e.Message) + "}"); }
            }
            // End of input counts as quit: touched controls are reset before exit.
            Restore();
            return 0;
        }

        /// <summary>
        /// Writes a literal LF instead of WriteLine so the line ending stays fixed, and flushes so
        /// the reader sees each reply at once.
        /// </summary>
        private static void Out(string s) { Console.Out.Write(s + "\n"); Console.Out.Flush(); }

        /// <summary>
        /// Reports only whether this service key exists, not whether the service is running.
        /// </summary>
        private static bool PawnIo()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))
                return k != null;
        }

        private static string List()
        {
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"dry\":").Append(dry ? "true" : "false")
              .Append(",\"pawnio\":").Append(PawnIo() ? "true" : "false")
              .Append(",\"hardware\":[");
            lock (gate)
            {
                // Cleared before the walk, so controls that no longer appear stop being
                // addressable.
                controls.Clear();
                var first = true;
                foreach (var h in pc.Hardware)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Hardware(sb, h, null);
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static void Hardware(StringBuilder sb, IHardware h, string parent)
        {
            // A failed Update is ignored, so the values written below may be stale or null.
            try { h.Update(); } catch { }
            sb.Append("{\"id\":").Append(Str(h.Identifier.ToString()))
              .Append(",\"name\":").Append(Str(h.Name))
              .Append(",\"type\":").Append(Str(h.HardwareType.ToString()))
              .Append(",\"parent\":").Append(parent == null ? "null" : Str(parent))
              .Append(",\"sensors\":[");
            var first = true;
            foreach (var s in h.Sensors)
            {
                // Полный дамп вольтажей, мощностей и прочего — мегабайт белого шума. Нам нужны температуры,
                // обороты, загрузка и частоты CPU — и сами вентили управления, без них вентилю не задать ни числа.
                var keep = s.SensorType == SensorType.Temperature || s.SensorType == SensorType.Fan
                    || s.SensorType == SensorType.Control
                    || (s.SensorType == SensorType.Load && (s.Name == "CPU Total" || s.Name == "GPU Core" || s.Name == "GPU Memory"))
                    || (s.SensorType == SensorType.Clock && h.HardwareType == HardwareType.Cpu);
                if (!keep) continue;
                if (!first) sb.Append(',');
                first = false;
                var id = s.Identifier.ToString();
                sb.Append("{\"id\":").Append(Str(id))
                  .Append(",\"name\":").Append(Str(s.Name))
                  .Append(",\"type\":").Append(Str(s.SensorType.ToString()))
                  .Append(",\"value\":").Append(Num(s.Value));
                // Only sensors that expose a Control are registered, which lets Find reject plain
                // readings.
                if (s.Control != null)
                {
                    controls[id] = s;
                    sb.Append(",\"control\":{\"mode\":").Append(Str(s.Control.ControlMode.ToString()))
                      .Append(",\"min\":").Append(Num(s.Control.MinSoftwareValue))
                      .Append(",\"max\":").Append(Num(s.Control.MaxSoftwareValue))
                      .Append(",\"software\":").Append(Num(s.Control.SoftwareValue))
                      .Append('}');
                }
                sb.Append('}');
            }
            sb.Append("],\"sub\":[");
            var firstSub = true;
            foreach (var sub in h.SubHardware)
            {
                if (!firstSub) sb.Append(',');
                firstSub = false;
                // A child records its parent's identifier, so the caller can rebuild the tree from
                // the flat parent links.
                Hardware(sb, sub, h.Identifier.ToString());
            }
            sb.Append("]}");
        }

        private static ISensor Find(string id)
        {
            // An unknown id triggers a full re-listing and throws away its text. The caller
            // already holds gate, and C# locks are re-entrant.
            if (!controls.ContainsKey(id)) List();
            ISensor s;
            if (!controls.TryGetValue(id, out s) || s.Control == null)
                throw new Exception("нет управления " + id);
            return s;
        }

        private static string Set(string id, string value)
        {
            float v;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new Exception("bad value");
            lock (gate)
            {
                var s = Find(id);
                // Ни один вентиль не уйдёт ниже безопасного пола драйвера — это последняя граница перед железом.
                v = Math.Max(v, s.Control.MinSoftwareValue);
                // The value is also capped at 100 even when the driver reports a higher max: with
                // max 255 a request of 150 gives 100.
                v = Math.Min(v, Math.Min(100f, s.Control.MaxSoftwareValue));
                // Dry mode reports the clamped value but neither writes it nor records it in
                // touched.
                if (dry) return "{\"ok\":true,\"dry\":true,\"value\":" + Num(v) + "}";
                s.Control.SetSoftware(v);
                touched.Add(id);
                return "{\"ok\":true,\"value\":" + Num(v) + "}";
            }
        }

        private static string Default(string id)
        {
            lock (gate)
            {
                var s = Find(id);
                if (dry) return "{\"ok\":true,\"dry\":true}";
                s.Control.SetDefault();
                // Once reset, the control no longer needs restoring on exit.
                touched.Remove(id);
                return "{\"ok\":true}";
            }
        }

        private static void Restore()
        {
            lock (gate)
            {
                if (pc == null) return;
                foreach (var id in touched)
                {
                    ISensor s;
                    // Only touched controls still present in the map from the last listing can be
                    // reset. Errors are swallowed so one control cannot block the rest.
                    if (controls.TryGetValue(id, out s) && s.Control != null)
                        try { s.Control.SetDefault(); } catch { }
                }
                touched.Clear();
                try { pc.Close(); } catch { }
                pc = null;
            }
        }

        private static string Num(float? v)
        {
            // JSON has no NaN or infinity literals, so missing and non-finite values are written
            // as null.
            if (v == null || float.IsNaN(v.Value) || float.IsInfinity(v.Value)) return "null";
            // Rounded to two places with a dot separator whatever the locale, for example
            // 1234.5678 gives 1234.57.
            return Math.Round(v.Value, 2).ToString(CultureInfo.InvariantCulture);
        }

        private static string Str(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
