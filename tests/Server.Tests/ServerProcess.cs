using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// the port is fixed: one server at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    /// <summary>The built program, started as the README starts it, in a new temporary folder.</summary>
    public sealed class ServerProcess : IDisposable
    {
        public const int SIGINT = 2, SIGTERM = 15;
        public readonly string dir = Directory.CreateTempSubdirectory().FullName;
        public readonly ConcurrentQueue<string> output = new ConcurrentQueue<string>();
        readonly Process process;

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int signal);

        public ServerProcess()
        {
            var started = new TaskCompletionSource();
            process = new Process { StartInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Server.dll")) { WorkingDirectory = dir, RedirectStandardOutput = true } };
            process.OutputDataReceived += (sender, e) =>
            {
                output.Enqueue(e.Data);
                if (e.Data == "Server started using version vSA1.1.1") started.TrySetResult();
            };
            process.Start();
            process.BeginOutputReadLine();
            Assert.True(started.Task.Wait(TimeSpan.FromSeconds(30)), "the server did not start");
        }

        public int Stop(int signal)
        {
            kill(process.Id, signal);
            Assert.True(process.WaitForExit(10000), "the server did not stop");
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited) Stop(SIGTERM);
        }

        /// <summary>Waits for a file that a background thread of the server writes.</summary>
        public JObject ReadWhen(string path, Func<JObject, bool> match)
        {
            JObject json = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    json = JObject.Parse(File.ReadAllText(Path.Combine(dir, path)));
                    return match(json);
                }
                catch (Exception)
                {
                    return false; // not written yet
                }
            }, 10000), path);
            return json;
        }
    }

    /// <summary>A game client on 127.0.0.1:12537, one JSON object a line.</summary>
    public sealed class Client : IDisposable
    {
        readonly TcpClient tcp = new TcpClient("127.0.0.1", 12537) { ReceiveTimeout = 30000 };
        readonly StreamReader reader;
        readonly StreamWriter writer;
        /// <summary>Every message read so far.</summary>
        public readonly List<JObject> log = new List<JObject>();

        public Client()
        {
            reader = new StreamReader(tcp.GetStream());
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        }

        public void Send(string func, object data)
        {
            writer.WriteLine(JsonConvert.SerializeObject(new { func, data }));
        }

        public void Authenticate(string username, string secret = "secret", string version = "vSA1.1.1")
        {
            Send("authenticate", new { token = JsonConvert.SerializeObject(new { username, secret }), version });
        }

        /// <summary>Logs in and returns the player's own object, as first synced to it.</summary>
        public JObject LogIn(string username)
        {
            Authenticate(username);
            return Wait("sync", d => (string)d["name"] == username);
        }

        public void Move(JObject player, float x, float y)
        {
            Send("sync", new { id = (int)player["id"], x, y });
        }

        /// <summary>The data of the next message of that func that matches; fails after 30 seconds without one.</summary>
        public JObject Wait(string func, Func<JObject, bool> match = null)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < deadline)
            {
                var line = reader.ReadLine();
                Assert.True(line != null, $"closed while waiting for {func}");
                var message = JObject.Parse(line);
                log.Add(message);
                if ((string)message["func"] == func && (match == null || match((JObject)message["data"]))) return (JObject)message["data"];
            }
            throw new TimeoutException(func);
        }

        public JObject WaitMessage(string message) => Wait("receive_message", d => (string)d["message"] == message);

        /// <summary>Returns once all that the server sent before this call has been read.</summary>
        public void Barrier()
        {
            Send("RequestPlayerList", new { });
            Wait("receive_message", d => ((string)d["message"]).StartsWith("Current players"));
        }

        public IEnumerable<JObject> Logged(string func) => log.Where(m => (string)m["func"] == func).Select(m => (JObject)m["data"]);

        /// <summary>Reads until the server closes the connection; fails if it does not.</summary>
        public void WaitClosed()
        {
            while (reader.ReadLine() != null) { }
        }

        public void Dispose()
        {
            tcp.Dispose();
        }
    }
}
