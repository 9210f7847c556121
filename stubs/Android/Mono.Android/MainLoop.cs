// Stand-in for Android's main looper: one dedicated thread runs posted work and timers in real
// time, with a SynchronizationContext so that the app's awaits come back to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Android.StandIn
{
    public static class MainLoop
    {
        /// <summary>Posts to the loop and counts the app's async void operations started under it.</summary>
        sealed class LoopContext : SynchronizationContext
        {
            internal int Operations;

            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;

            public override void OperationStarted() => Interlocked.Increment(ref Operations);

            public override void OperationCompleted() => Interlocked.Decrement(ref Operations);
        }

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly HashSet<Timer> timers = new HashSet<Timer>();
        static LoopContext context = new LoopContext();
        static Thread thread;
        static int busy;

        /// <summary>Runs on the loop after each piece of work (the Xamarin.Forms platform brings the screen up to date).</summary>
        public static event Action WorkDone;

        public static bool IsMainThread => Thread.CurrentThread == thread;

        /// <summary>No work queued or running.</summary>
        public static bool IsIdle => queue.Count == 0 && Volatile.Read(ref busy) == 0;

        /// <summary>Async void operations of the app started since the last <see cref="NewEpoch"/> and not yet finished.</summary>
        public static int PendingOperations => Volatile.Read(ref context.Operations);

        public static void Start()
        {
            if (thread != null) return;
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        /// <summary>Starts counting the app's async operations afresh (one epoch per user command).</summary>
        public static void NewEpoch() => context = new LoopContext();

        public static void Post(Action action) => queue.Add(action);

        /// <summary>Runs the action on the loop and waits for it; rethrows what it throws.</summary>
        public static void Invoke(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Calls back on the loop after each interval for as long as the callback returns true.</summary>
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (timers) timers.Remove(timer);
                timer.Dispose();
                Post(() =>
                {
                    if (callback()) StartTimer(interval, callback);
                });
            });
            lock (timers) timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        static void Run()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                Volatile.Write(ref busy, 1);
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    action();
                    WorkDone?.Invoke();
                }
                catch (Exception e)
                {
                    AndroidDevice.Crash(e);
                }
                Volatile.Write(ref busy, 0);
            }
        }
    }
}
