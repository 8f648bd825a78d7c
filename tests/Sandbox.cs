using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The programs share the stand-in display, their static state and the process's environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A folder for one test: the stand-in display's file, the registry (MONO_REGISTRY_PATH) and
    /// the current folder of the programs it starts, which are killed at the end.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public static readonly string Laptop = Panel(0, "internal", 0);
        public static readonly string BinDir = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "t100han-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _processes = new List<Process>();
        private readonly StringBuilder _output = new StringBuilder();

        public Sandbox(string display = null)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(DisplayFile, display ?? Laptop);
            Environment.SetEnvironmentVariable("STUB_DISPLAY", DisplayFile);
        }

        /// <summary>
        /// The stand-in display's file: a 1280x800 panel turned to orientation.
        /// </summary>
        public static string Panel(int slate, string topology, int orientation)
        {
            return string.Format("slate={0}\ntopology={1}\norientation={2}\nwidth={3}\nheight={4}\nsession=7\n",
                slate, topology, orientation, orientation % 2 == 0 ? 1280 : 800, orientation % 2 == 0 ? 800 : 1280);
        }

        public void AssertPanel(int orientation)
        {
            string[] size = orientation % 2 == 0 ? new[] { "1280", "800" } : new[] { "800", "1280" };
            Assert.Equal(new[] { orientation.ToString(), size[0], size[1] }, new[] { Display("orientation"), Display("width"), Display("height") });
        }

        public string DisplayFile => Path.Combine(Dir, "display.txt");

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public string Display(string key)
        {
            return File.ReadAllLines(DisplayFile).Select(l => l.Split('=')).Where(p => p[0] == key).Select(p => p[1]).FirstOrDefault();
        }

        public void SetDisplay(string key, string value)
        {
            var lines = File.ReadAllLines(DisplayFile).Where(l => !l.StartsWith(key + "="));
            File.WriteAllLines(DisplayFile, lines.Concat(new[] { key + "=" + value }));
        }

        /// <summary>
        /// A Windows path the programs use, made under this folder both ways Mono reaches it:
        /// FileStream and File.Copy map its backslashes to slashes (MONO_IOMAP=all), the other
        /// File and Directory calls take it as one name, which links to the same place. A folder
        /// is made; a file is written when fileText is given, else left to the program.
        /// </summary>
        public string WindowsPath(string path, bool file = false, string fileText = null)
        {
            string mapped = Path.Combine(Dir, path.Replace('\\', '/'));
            Directory.CreateDirectory(file ? Path.GetDirectoryName(mapped) : mapped);
            if (fileText != null) File.WriteAllText(mapped, fileText);
            if (path.Contains("\\")) Process.Start("ln", "-s \"" + mapped + "\" \"" + Path.Combine(Dir, path) + "\"").WaitForExit();
            return mapped;
        }

        /// <summary>
        /// Starts a copy of the program whose config sets the empty STRING_LOG_MODE to mode, and
        /// answers its log, the console or the files beside the exe, once line is in it.
        /// </summary>
        public string StartWithLogMode(string exe, string mode, string line)
        {
            string folder = WindowsPath("app");
            File.Copy(Path.Combine(BinDir, exe), Path.Combine(folder, exe));
            string config = File.ReadAllText(Path.Combine(BinDir, exe + ".config"));
            File.WriteAllText(Path.Combine(folder, exe + ".config"), config.Replace("<value />", "<value>" + mode + "</value>"));
            Start(Path.Combine(folder, exe));
            Func<string> log = () => mode == "console" ? Output : ReadFiles("app", "*.LOG");
            WaitFor(() => log().Contains(line), "the log");
            return log();
        }

        /// <summary>
        /// Starts a program of the build under Mono, as the README does.
        /// </summary>
        public Process Start(string exe, string args = "")
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = Dir,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "reg");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = BinDir;
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(BinDir, "libkernel32.so");
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            _processes.Add(process);
            return process;
        }

        public string Run(string exe, string args = "")
        {
            Process process = Start(exe, args);
            Assert.True(process.WaitForExit(60000), exe + " " + args + " did not end");
            process.WaitForExit();
            return Output;
        }

        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The text of the files in a folder under this one, or "" while there are none.
        /// </summary>
        public string ReadFiles(string folder, string pattern = "*")
        {
            string path = Path.Combine(Dir, folder);
            if (!Directory.Exists(path)) return "";
            return string.Concat(Directory.GetFiles(path, pattern).Select(f =>
            {
                using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return Path.GetFileName(f) + "\n" + reader.ReadToEnd();
            }));
        }

        private string KeyFolder(string hive, string key)
        {
            return Path.Combine(Dir, "reg", hive, key.ToLowerInvariant().Replace('\\', '/'));
        }

        public bool KeyExists(string hive, string key)
        {
            return Directory.Exists(KeyFolder(hive, key));
        }

        /// <summary>
        /// A value as Mono keeps it in its registry files, or null.
        /// </summary>
        public string RegistryValue(string hive, string key, string name)
        {
            string file = Path.Combine(KeyFolder(hive, key), "values.xml");
            if (!File.Exists(file)) return null;
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public void SetRegistryDword(string hive, string key, string name, int value)
        {
            Directory.CreateDirectory(KeyFolder(hive, key));
            new XElement("values", new XElement("value", new XAttribute("name", name), new XAttribute("type", "int"), value))
                .Save(Path.Combine(KeyFolder(hive, key), "values.xml"));
        }

        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            return info.Invoke(target, args);
        }

        public static void SetField(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public void Dispose()
        {
            foreach (Process process in _processes)
            {
                try { if (!process.HasExited) process.Kill(); process.WaitForExit(); } catch { }
            }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
