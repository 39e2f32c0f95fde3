// The shared harness: the web-service stand-in as a child process on a free loopback port, and
// the phone stand-in as a child process driven through its screen (commands in, screens out).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 2)]

namespace ClockIn.Tests
{
    static class Bin
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static string Path(string name) => System.IO.Path.Combine(Dir, name);

        // One folder a test run, named by the process; those of runs that ended are deleted.
        static readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "clockin-tests-" + Process.GetCurrentProcess().Id);

        static Bin()
        {
            foreach (var d in Directory.GetDirectories(System.IO.Path.GetTempPath(), "clockin-tests-*"))
                if (int.TryParse(d.Substring(d.LastIndexOf('-') + 1), out int pid) && !Alive(pid))
                    try { Directory.Delete(d, true); } catch (Exception) { }
        }

        static bool Alive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; }
        }

        /// <summary>A fresh folder under the run's folder.</summary>
        public static string TempDir()
        {
            var d = System.IO.Path.Combine(root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(string args, Dictionary<string, string> env)
        {
            var psi = new ProcessStartInfo("mono", args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false), WorkingDirectory = Dir,
            };
            foreach (var k in psi.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("DEVICE_")).ToList())
                psi.EnvironmentVariables.Remove(k);
            foreach (var kv in env ?? new Dictionary<string, string>())
                if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key); else psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        public static void Stop(Process p)
        {
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch (InvalidOperationException) { }
            p.Dispose();
        }
    }

    /// <summary>The HR web-service stand-in with its clock at today's date and the given time;
    /// edits ("key=json value") change a copy of its data file.</summary>
    sealed class Server : IDisposable
    {
        readonly Process proc;
        readonly StringBuilder log = new StringBuilder();
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;
        public string Log { get { lock (log) return log.ToString(); } }

        Server(Process p, int port) { proc = p; Port = port; }

        public static Server Start(string time = "09:00:00", params string[] edits)
        {
            string data = Bin.Path("data.json");
            if (edits.Length > 0)
            {
                var d = JObject.Parse(File.ReadAllText(data));
                foreach (var e in edits)
                {
                    int eq = e.IndexOf('=');
                    string v = e.Substring(eq + 1);
                    JToken t;
                    try { t = JToken.Parse(v); } catch (Exception) { t = v; }
                    d[e.Substring(0, eq)] = t;
                }
                var dir = Bin.TempDir();
                foreach (var f in new[] { "punch.jpg", "A001.png" }) File.Copy(Bin.Path(f), System.IO.Path.Combine(dir, f));
                data = System.IO.Path.Combine(dir, "data.json");
                File.WriteAllText(data, d.ToString());
            }
            for (int attempt = 0; ; attempt++)
            {
                int port = FreePort();
                var p = Bin.Start($"CAPInteropService.exe --port {port} --data \"{data}\" --now \"{DateTime.Now:yyyy-MM-dd} {time}\"", null);
                var s = new Server(p, port);
                var up = new ManualResetEventSlim();
                p.OutputDataReceived += (o, e) => { if (e.Data == null) { up.Set(); return; } lock (s.log) s.log.AppendLine(e.Data); if (e.Data.StartsWith("CAPInteropService on")) up.Set(); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (s.log) s.log.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                up.Wait(TimeSpan.FromSeconds(60));
                if (s.Log.Contains("CAPInteropService on") && !p.HasExited) return s;
                s.Dispose();
                if (attempt == 3) throw new Exception("the web-service stand-in did not start: " + s.Log);
            }
        }

        /// <summary>Whether the server's output shows the text within a few seconds.</summary>
        public bool Logged(string text)
        {
            for (int i = 0; i < 50 && !Log.Contains(text); i++) Thread.Sleep(100);
            return Log.Contains(text);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() => Bin.Stop(proc);
    }

    /// <summary>The app on the phone stand-in, HOME a fresh folder unless one is given.</summary>
    sealed class Phone : IDisposable
    {
        const string Separator = "========================================";
        readonly Process proc;
        readonly List<string> screens = new List<string>();
        readonly StringBuilder err = new StringBuilder();
        int mark;   // screens printed before the last command
        bool closed;
        string last;
        public string Home { get; }

        public Phone(string home = null, string app = "ClockInDroid.dll", params string[] env)
        {
            Home = home ?? Bin.TempDir();
            var vars = new Dictionary<string, string> { ["HOME"] = Home, ["LANG"] = "C.UTF-8" };
            foreach (var e in env) vars[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            proc = Bin.Start("Android.exe " + app, vars);
            proc.StandardInput.AutoFlush = true;
            var block = new StringBuilder();
            proc.OutputDataReceived += (o, e) =>
            {
                if (e.Data == null) { lock (screens) { closed = true; Monitor.PulseAll(screens); } return; }
                if (e.Data != Separator) { block.Append(e.Data).Append('\n'); return; }
                lock (screens) { screens.Add(block.ToString()); Monitor.PulseAll(screens); }
                block.Clear();
            };
            proc.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
        }

        public string Screen { get { lock (screens) return screens.LastOrDefault() ?? ""; } }

        /// <summary>Sends one screen command (tap T, type T=TEXT, pick T=K, back, menu, home, resume, show).</summary>
        public Phone Do(string command)
        {
            lock (screens) mark = screens.Count;
            last = command;
            proc.StandardInput.WriteLine(command);
            return this;
        }

        /// <summary>Waits until the newest screen since the last command shows the text, and no loading
        /// unless a dialog is open.</summary>
        public string WaitFor(string text, int seconds = 40) => WaitFor(s => s.Contains(text), "\"" + text + "\"", seconds);

        public string WaitFor(Func<string, bool> ok, string what, int seconds = 40)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (screens)
                while (true)
                {
                    if (screens.Skip(mark).Any(x => x.StartsWith("! loading: wait")))
                    {
                        // The command came while the app was loading: the user taps again once it is done.
                        Monitor.Wait(screens, 300);
                        Do(last);
                        continue;
                    }
                    var s = screens.Count > mark ? screens[screens.Count - 1] : null;
                    if (s != null && ok(s) && (!Regex.IsMatch(s, @"^\.\. ", RegexOptions.Multiline) || Regex.IsMatch(s, @"^\[\d+\] \(", RegexOptions.Multiline))) return s;
                    if (closed || DateTime.UtcNow >= end)
                        throw new Xunit.Sdk.XunitException($"waited for {what}; the screen:\n{Screen}\nstderr:\n{Tail(err.ToString())}");
                    Monitor.Wait(screens, 250);
                }
        }

        /// <summary>The "! error" lines of every screen so far: what the app threw and did not catch.</summary>
        public string[] Errors { get { lock (screens) return screens.SelectMany(x => x.Split('\n')).Where(l => l.StartsWith("! error")).ToArray(); } }

        static string Tail(string s) => s.Length > 3000 ? s.Substring(s.Length - 3000) : s;

        /// <summary>The [n] of the first numbered line that shows the text, after the line that shows
        /// the anchor when one is given.</summary>
        public int Num(string text, string after = null)
        {
            var lines = Screen.Split('\n').ToList();
            int from = after == null ? 0 : lines.FindIndex(l => l.Contains(after));
            var m = lines.Skip(Math.Max(0, from)).Select(l => Regex.Match(l, @"^\[(\d+)\] (.*)$")).FirstOrDefault(x => x.Success && x.Groups[2].Value.Contains(text));
            if (m == null) throw new Xunit.Sdk.XunitException($"no [n] shows \"{text}\" after \"{after}\":\n{Screen}");
            return int.Parse(m.Groups[1].Value);
        }

        /// <summary>A fresh phone signed in on the settings page and the login page as a user does it;
        /// it ends on the home page.</summary>
        public static Phone SignIn(Server s, string account = "A001", params string[] env)
        {
            var p = new Phone(null, "ClockInDroid.dll", env);
            p.Fill(s.Url, "DEMO", account, "1234");
            p.Do("tap 登入").WaitFor("tabs:");
            return p;
        }

        /// <summary>Types the sign-in on the settings page the app opened, saves, and waits for the login page.</summary>
        public void Fill(string url, string db, string account, string password)
        {
            WaitFor("登入設定");
            Do("type 請輸入網址=" + url).Do("type 請輸入資料庫名稱=" + db).Do("type 請輸入帳號=" + account);
            if (password != "") Do("type 請輸入密碼=" + password);
            Do("tap 儲存").WaitFor("button: 登入");
        }

        public string Saved => File.ReadAllText(System.IO.Path.Combine(Home, "oLoginItemDB.xml"));

        public void Dispose()
        {
            try { if (!proc.HasExited) { proc.StandardInput.WriteLine("quit"); proc.WaitForExit(3000); } } catch (Exception) { }
            Bin.Stop(proc);
        }
    }
}
