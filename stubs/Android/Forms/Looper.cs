// Stands in for Android's main Looper/Handler (the UI thread) as Xamarin.Forms' Android platform
// uses it: one thread runs every posted action in order, with a SynchronizationContext so that
// awaits in page code come back to it, delayed posts for Device.StartTimer, and an idle hook (the
// phone stand-in redraws its screen there).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class Looper : SynchronizationContext
    {
        static Looper main;
        readonly Queue<Action> queue = new Queue<Action>();
        bool quit;

        /// <summary>The main (UI) thread's looper, or null before Forms.Init or the launcher made one.</summary>
        public static Looper Main => main;
        public Thread Thread { get; private set; }

        /// <summary>Runs on the main thread whenever the queue runs empty.</summary>
        public event Action Idle;
        /// <summary>An exception that escaped a posted action (an async void handler, a timer).</summary>
        public event Action<Exception> Crash;

        /// <summary>Makes the calling thread the main thread; call Loop() on it to run.</summary>
        public static Looper Prepare()
        {
            var l = new Looper { Thread = Thread.CurrentThread };
            SetSynchronizationContext(l);
            return main = l;
        }

        /// <summary>The main looper, started on a background thread when nothing made one (in-process use).</summary>
        public static Looper EnsureMain()
        {
            if (main != null) return main;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() => { Prepare(); ready.Set(); main.Loop(); }) { IsBackground = true, Name = "main" };
            t.Start();
            ready.Wait();
            return main;
        }

        public bool IsMainThread => Thread.CurrentThread == Thread;

        public void Post(Action action)
        {
            lock (queue) { queue.Enqueue(action); Monitor.Pulse(queue); }
        }

        public void PostDelayed(TimeSpan delay, Action action)
        {
            Timer timer = null;
            timer = new Timer(_ => { timer.Dispose(); Post(action); }, null, Timeout.Infinite, Timeout.Infinite);
            timer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) { d(state); return; }
            InvokeAsync(() => d(state)).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the action on the main thread and completes when it has run.</summary>
        public Task InvokeAsync(Action action) => InvokeAsync(() => { action(); return Task.CompletedTask; });

        /// <summary>Runs the asynchronous work on the main thread (its awaits come back there).</summary>
        public Task InvokeAsync(Func<Task> work)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try { await work(); tcs.SetResult(true); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        public void Quit() { lock (queue) { quit = true; Monitor.Pulse(queue); } }

        /// <summary>Runs posted actions until Quit; raises Idle each time the queue runs empty.</summary>
        public void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Action next;
                lock (queue)
                {
                    while (queue.Count == 0 && !quit)
                    {
                        Monitor.Exit(queue);
                        try { Run(Idle); } finally { Monitor.Enter(queue); }
                        if (queue.Count == 0 && !quit) Monitor.Wait(queue);
                    }
                    if (quit) return;
                    next = queue.Dequeue();
                }
                Run(next);
            }
        }

        void Run(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Report(e); }
        }

        /// <summary>Reports an exception that page code let escape, as an unhandled one.</summary>
        public void Report(Exception e)
        {
            if (Crash != null) Crash(e);
            else Console.Error.WriteLine(e);
        }
    }
}
