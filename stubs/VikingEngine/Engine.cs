// A plain stand-in for the VikingEngine engine: a headless loop that runs the scenes of one game.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VikingEngine
{
    public class Game
    {
        public virtual void OnStart() { }
        public virtual void OnClosing() { }
    }

    public class HeadlessEngineProvider
    {
        public readonly int ticksPerSecond;

        public HeadlessEngineProvider(int ticksPerSecond)
        {
            this.ticksPerSecond = ticksPerSecond;
        }
    }

    public class Engine
    {
        public static Engine I { get; private set; }
        public static float TotalSeconds => (float)clock.Elapsed.TotalSeconds;

        static readonly Stopwatch clock = new Stopwatch();
        readonly HeadlessEngineProvider provider;
        readonly ConcurrentQueue<Action> dispatched = new ConcurrentQueue<Action>();
        volatile bool running = true;

        Engine(HeadlessEngineProvider provider)
        {
            this.provider = provider;
        }

        public static void SetEngineProvider(HeadlessEngineProvider provider)
        {
            I = new Engine(provider);
        }

        /// <summary>Runs the action on the engine thread at the next tick; safe from any thread.</summary>
        public void Dispatch(Action action)
        {
            dispatched.Enqueue(action);
        }

        public static Thread NewSafeThread(Action action)
        {
            return new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }) { IsBackground = true };
        }

        public static void LetTheFunBegin(Game game)
        {
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, I.Stop);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, I.Stop);
            clock.Start();
            game.OnStart();

            var tick = TimeSpan.FromSeconds(1.0 / I.provider.ticksPerSecond);
            var next = clock.Elapsed;
            while (I.running)
            {
                while (I.dispatched.TryDequeue(out var action)) action();
                foreach (var scene in Scene.all.ToArray()) scene.Tick(TotalSeconds);

                next += tick;
                var wait = next - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            game.OnClosing();
        }

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            running = false;
        }
    }

    public static class Extensions
    {
        public static DirectoryInfo SubDir(this DirectoryInfo dir, string name)
        {
            return new DirectoryInfo(Path.Combine(dir.FullName, name));
        }

        public static FileInfo SubFile(this DirectoryInfo dir, string name)
        {
            return new FileInfo(Path.Combine(dir.FullName, name));
        }

        public static string CalculateSHA512(this string text)
        {
            return Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }

    public static class Rng
    {
        public static int NextInt(int min, int max) => Random.Shared.Next(min, max);
        public static T RandomElement<T>(T[] array) => array[Random.Shared.Next(array.Length)];
    }
}
