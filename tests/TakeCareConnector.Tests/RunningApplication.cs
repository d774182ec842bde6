/*
 * Starts the tray program in-process the way its Main does, for tests that need a live web host.
 * Each instance clears the registry key and writes the given values. It then queues a run on one
 * shared background thread, which creates a ConnectorApplication and blocks in Application.Run
 * until the program exits. Runs are taken one at a time, so a new instance cannot start until the
 * previous one has exited. Dispose shuts the program down and waits for that.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TakeCareConnector.Tests
{
    /// <summary>
    /// The tray program as Program.Main runs it: a ConnectorApplication in Application.Run, started on an empty
    /// registry that holds only the values given. Each runs in turn on one UI thread, as in the program.
    /// </summary>
    internal sealed class RunningApplication : IDisposable
    {
        /// <summary>
        /// ClearSettings deletes the parent SOFTWARE\Welnolin tree, so this key goes too.
        /// </summary>
        public const string Key = @"HKEY_CURRENT_USER\SOFTWARE\Welnolin\TakeCareConnector";
        /// <summary>
        /// Port 11137 is the first port the web host tries. The port-fallback test in WebApiTests
        /// uses other addresses.
        /// </summary>
        public static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:11137/") };
        /// <summary>
        /// A single consumer thread runs these in order. A run that never leaves Application.Run
        /// blocks every later one.
        /// </summary>
        private static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim _exited = new ManualResetEventSlim();

        static RunningApplication()
        {
            new Thread(() =>
            {
                foreach (var run in Runs.GetConsumingEnumerable())
                {
                    run();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Registry values are written before the application object is constructed, so it sees
        /// them as soon as it starts.
        /// </summary>
        public RunningApplication(params (string Name, object Value)[] settings)
        {
            ClearSettings();
            foreach (var (name, value) in settings)
            {
                Registry.SetValue(Key, name, value);
            }
            var created = new ManualResetEventSlim();
            Runs.Add(() =>
            {
                using (var app = new ConnectorApplication())
                {
                    App = app;
                    // Set before Application.Run. It signals that the object exists, not that the
                    // web host is listening yet.
                    created.Set();
                    Application.Run(app);
                }
                // Set only after Run returns and the app is disposed. Dispose and WaitForExit rely
                // on this.
                _exited.Set();
            });
            Assert.True(created.Wait(10000), "The program did not start");
        }

        public ConnectorApplication App { get; private set; }

        public static void ClearSettings()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Welnolin", false);
        }

        public static Task<HttpResponseMessage> Post(string path, string json, string mediaType = "application/json")
        {
            return Client.PostAsync(path, new StringContent(json, Encoding.UTF8, mediaType));
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds. It then checks once more so that a
        /// timeout fails the test.
        /// </summary>
        public static async Task WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Reads a private instance field of the running app by name, such as the tray icon or a
        /// menu item.
        /// </summary>
        public T Field<T>(string name)
        {
            return (T)typeof(ConnectorApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);
        }

        public bool WaitForExit(int milliseconds)
        {
            return _exited.Wait(milliseconds);
        }

        public void Dispose()
        {
            // Skips Shutdown when the program has already ended on its own, for example through
            // the Exit menu. The wait result is not checked.
            if (!_exited.IsSet)
            {
                App.Shutdown();
            }
            _exited.Wait(10000);
        }
    }
}
