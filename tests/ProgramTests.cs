/*
 * Runs the built OblepihaHw.exe under mono as a child process and drives it over a line-based
 * protocol: each command written to stdin gets one JSON reply line on stdout. Child gives each
 * test its own temporary folder holding a copy of the hwmon stubs and a registry path, and passes
 * both to the program through environment variables. The tests send commands such as list, set,
 * default and quit. They check the replies and read the stub pwm files to see what the program
 * wrote. They also check how it behaves on bad input, on end of input and when it cannot open the
 * hwmon tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace OblepihaHw.Tests
{
    /// <summary>
    /// OblepihaHw.exe under mono, as its parent program starts it, on a copy of stubs/hwmon and an
    /// empty Mono registry.
    /// </summary>
    internal sealed class Child : IDisposable
    {
        private static readonly string Here = AppContext.BaseDirectory;
        /// <summary>
        /// Four levels up from the test output folder, so tests/bin/Debug/net8.0/ gives the
        /// repository root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Here, "../../../.."));
        /// <summary>
        /// Uses the name of the output folder's parent, the build configuration, so a Debug test
        /// run starts the Debug build, for example src/bin/Debug/net48/OblepihaHw.exe.
        /// </summary>
        private static readonly string Exe =
            Path.Combine(Root, "src/bin", new DirectoryInfo(Here).Parent!.Name, "net48/OblepihaHw.exe");

        /// <summary>
        /// A fresh folder per Child; Dispose deletes it with everything the program wrote.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        public readonly Process Process;

        public Child(params string[] args) : this(true, args) { }

        /// <summary>
        /// With hwmon false the stubs are still copied, but HWMON_ROOT names a folder that does not
        /// exist.
        /// </summary>
        public Child(bool hwmon, params string[] args)
        {
            var stubs = Path.Combine(Root, "stubs/hwmon");
            foreach (var f in Directory.GetFiles(stubs, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Dir, "hwmon", Path.GetRelativePath(stubs, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to);
            }
            var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Exe);
            foreach (var a in args) start.ArgumentList.Add(a);
            start.Environment["HWMON_ROOT"] = Path.Combine(Dir, hwmon ? "hwmon" : "missing");
            // The registry folder is not created here, so the program starts with an empty
            // registry unless a test creates keys under it.
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            Process = Process.Start(start)!;
        }

        public string Read()
        {
            var line = Process.StandardOutput.ReadLineAsync();
            // Waits at most 20 seconds, so a program that never answers fails the test instead of
            // hanging it.
            Assert.True(line.Wait(20000), "no reply");
            return line.Result!;
        }

        /// <summary>
        /// Reads back exactly one line, so it relies on every command getting exactly one reply.
        /// </summary>
        public JsonNode Send(string command)
        {
            Process.StandardInput.WriteLine(command);
            return JsonNode.Parse(Read())!;
        }

        public string Pwm(string file) => File.ReadAllText(Path.Combine(Dir, "hwmon/hwmon1", file)).Trim();

        /// <summary>
        /// Does not close stdin, so callers must end input first unless the program exits on its
        /// own.
        /// </summary>
        public void Exit()
        {
            Assert.True(Process.WaitForExit(20000), "no exit");
            Assert.Equal(0, Process.ExitCode);
        }

        public void Dispose()
        {
            // Kills a program that a test left running so the folder can be deleted.
            if (!Process.HasExited) Process.Kill();
            Directory.Delete(Dir, true);
        }
    }

    public class ProgramTests
    {
        private const string Pwm1 = "/hwmon/hwmon1/control/1";

        private static JsonNode Sensor(JsonNode hardware, string type) =>
            hardware["sensors"]!.AsArray().FirstOrDefault(s => (string)s!["type"]! == type)!;

        [Fact]
        public void ListShowsBothChipsWithTheirKeptSensors()
        {
            using var c = new Child();
            var r = c.Send("list");
            Assert.True((bool)r["ok"]!);
            Assert.False((bool)r["dry"]!);
            Assert.False((bool)r["pawnio"]!);
            var cpu = r["hardware"]![0]!;
            Assert.Equal("Cpu", (string)cpu["type"]!);
            Assert.Equal(45.68, (double)Sensor(cpu, "Temperature")["value"]!);
            Assert.NotNull(Sensor(cpu, "Clock"));
            Assert.Equal("CPU Total", (string)Sensor(cpu, "Load")["name"]!);
            var board = r["hardware"]![1]!;
            Assert.Equal("/motherboard", (string)board["id"]!);
            var superIo = board["sub"]![0]!;
            Assert.Equal("/motherboard", (string)superIo["parent"]!);
            Assert.Null(Sensor(superIo, "Voltage"));
            Assert.Null(Sensor(superIo, "Clock"));
            var control = Sensor(superIo, "Control")["control"]!;
            Assert.Equal("Default", (string)control["mode"]!);
            Assert.Equal(0, (double)control["min"]!);
            Assert.Equal(100, (double)control["max"]!);

            Directory.CreateDirectory(Path.Combine(c.Dir, "registry/LocalMachine/system/currentcontrolset/services/pawnio"));
            // Creating the pawnio service key in the Mono registry between two lists flips the
            // flag, which shows it is read again on each list.
            Assert.True((bool)c.Send("list")["pawnio"]!);
        }

        [Fact]
        public void OnceListsOnceAndExitsWithoutReadingInput()
        {
            using var c = new Child("--once");
            Assert.True((bool)JsonNode.Parse(c.Read())!["ok"]!);
            c.Exit();
            // Stdin was never closed, so exiting proves --once does not wait for input.
            Assert.Equal("", c.Process.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void SetClampsAndWritesThePwmWithoutAListFirst()
        {
            using var c = new Child();
            Assert.Equal(100, (double)c.Send("set " + Pwm1 + " 150")["value"]!);
            // 150 is clamped to 100 percent, written as 255, and enable is set to 1.
            Assert.Equal("255", c.Pwm("pwm1"));
            Assert.Equal("1", c.Pwm("pwm1_enable"));
            Assert.Equal(0, (double)c.Send("set " + Pwm1 + " -20")["value"]!);
            Assert.Equal("0", c.Pwm("pwm1"));
        }

        [Fact]
        public void DefaultPutsThePwmBack()
        {
            using var c = new Child();
            c.Send("set " + Pwm1 + " 70");
            Assert.Equal("{\"ok\":true}", c.Send("default " + Pwm1).ToJsonString());
            Assert.Equal("128", c.Pwm("pwm1"));
            Assert.Equal("2", c.Pwm("pwm1_enable"));
        }

        [Fact]
        public void DryRepliesButWritesNothing()
        {
            using var c = new Child("--dry");
            Assert.True((bool)c.Send("list")["dry"]!);
            Assert.Equal("{\"ok\":true,\"dry\":true,\"value\":100}", c.Send("set " + Pwm1 + " 150").ToJsonString());
            Assert.Equal("{\"ok\":true,\"dry\":true}", c.Send("default " + Pwm1).ToJsonString());
            // Nothing was written, so the files keep the stub values 128 and 2 that default and
            // exit restore in the other tests.
            Assert.Equal("128", c.Pwm("pwm1"));
            Assert.Equal("2", c.Pwm("pwm1_enable"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExitPutsTouchedFansBack(bool quit)
        {
            using var c = new Child();
            c.Send("set " + Pwm1 + " 30");
            if (quit) Assert.Equal("{\"ok\":true}", c.Send("quit").ToJsonString());
            else c.Process.StandardInput.Close();
            c.Exit();
            Assert.Equal("128", c.Pwm("pwm1"));
            Assert.Equal("2", c.Pwm("pwm1_enable"));
        }

        [Fact]
        public void ErrorsGetOneReplyAndTheLoopGoesOn()
        {
            using var c = new Child();
            Assert.Equal("unknown command", (string)c.Send("fly")["error"]!);
            // The blank line is sent without a read; the empty ReadToEnd at the end shows it
            // produced no reply.
            c.Process.StandardInput.WriteLine("   ");
            foreach (var bad in new[] { "set " + Pwm1 + " abc", "set nosuch 50", "set" })
                Assert.False((bool)c.Send(bad)["ok"]!);
            Assert.True((bool)c.Send("list")["ok"]!);
            c.Process.StandardInput.Close();
            c.Exit();
            Assert.Equal("", c.Process.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void OpenFailureIsReportedAndListStillAnswers()
        {
            using var c = new Child(false);
            // The failure line arrives before any command is sent.
            Assert.StartsWith("open: ", (string)JsonNode.Parse(c.Read())!["error"]!);
            Assert.Empty(c.Send("list")["hardware"]!.AsArray());
        }
    }
}
