/*
 * Shared helpers for the tests: a fresh runtime folder per test, builders for partition records
 * and scan results, and one STA thread that runs UI test bodies. The assembly attribute runs tests
 * one at a time. FreshRoot rewrites a static RuntimePaths field, and the tests change environment
 * variables and the thread culture, all of which are process-wide.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Festplattenwarner.Tests
{
    internal static class TestData
    {
        // Under dotnet test the exe path is the SDK's testhost: RuntimePaths gets a fresh temp folder instead.
        public static string FreshRoot()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so each call yields a new,
            // unused folder name.
            var root = Path.Combine(Path.GetTempPath(), "festplattenwarner-tests-" + Guid.NewGuid().ToString("N"));
            // Sets RuntimePaths' private static field "root", which redirects every runtime path
            // there. If the field is renamed, GetField returns null and this line throws a
            // NullReferenceException.
            typeof(RuntimePaths).GetField("root", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, root);
            // Ensure runs after the field is set, so it works on the new root.
            RuntimePaths.Ensure();
            return root;
        }

        /// <summary>
        /// Sizes are given in GiB and multiplied by 1024³: 100 becomes 107374182400 bytes. The long
        /// cast drops any fraction of a byte. IsMappedNetwork is true only for the exclusion kind
        /// "Mapped".
        /// </summary>
        public static PartitionRecord Record(string drive, double totalGb, double freeGb, bool warning = false, string exclusionKind = "", bool ignored = false)
        {
            return new PartitionRecord
            {
                Drive = drive,
                VolumeLabel = "Disk " + drive,
                FileSystem = "NTFS",
                TotalBytes = (long)(totalGb * 1024 * 1024 * 1024),
                FreeBytes = (long)(freeGb * 1024 * 1024 * 1024),
                IsWarning = warning,
                ExclusionKind = exclusionKind,
                IsMappedNetwork = exclusionKind == "Mapped",
                IsIgnored = ignored
            };
        }

        /// <summary>
        /// Adds one "drive: low" warning for each warning record, in record order. Non-warning
        /// records add nothing.
        /// </summary>
        public static ScanResult Result(params PartitionRecord[] records)
        {
            var result = new ScanResult();
            result.Records.AddRange(records);
            foreach (var record in records)
            {
                if (record.IsWarning)
                {
                    result.Warnings.Add(record.Drive + ": low");
                }
            }
            return result;
        }

        // Runs a test body on the one STA thread that holds every window of the tests, as the app's UI thread
        // (Mono's Windows Forms posts async continuations to the first UI thread only).
        public static void OnUiThread(Action body)
        {
            // Captures an exception from the UI thread. The caller blocks on done until the body
            // has run, whether it succeeded or failed.
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        // Installs a Windows Forms synchronization context on the UI thread before
                        // the body runs, so awaits inside the body resume on that same thread.
                        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        body();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (failure != null)
            {
                // Rethrows on the calling thread with the original exception kept as the inner
                // exception.
                throw new Exception("UI test failed: " + failure.Message, failure);
            }
        }

        /// <summary>
        /// The static initializer starts the UI thread once, on first use of TestData. Every later
        /// OnUiThread call queues work to that same thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // The thread runs queued actions one at a time and in order. GetConsumingEnumerable
            // blocks while the queue is empty. Being a background thread, it does not keep the
            // process alive.
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            // The apartment state must be set before Start, because it cannot change once the
            // thread runs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Polls done about every 10 ms and throws a TimeoutException after 20 seconds by default.
        /// Application.DoEvents handles the calling thread's pending messages. Called inside an
        /// OnUiThread body, it keeps that thread's windows and posted continuations moving while
        /// the test waits.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int timeoutMilliseconds = 20000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!done())
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException("the UI did not get there in time");
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
