using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TakeCareConnector.Tests
{
    public class StopTests
    {
        [Fact]
        public void Shutdown_on_the_pipe_ends_the_program_and_other_messages_do_not()
        {
            using (var app = new RunningApplication(("TestMode", 1)))
            {
                Send("ANOTHER-SECRET;shutdown;");
                Send("PIPE-SECRET-PLACEHOLDER;restart;");
                Assert.False(app.WaitForExit(1000));

                Assert.True(PipeClient.TrySend("shutdown"));
                Assert.True(app.WaitForExit(5000));
            }
        }

        [Fact]
        public async Task Exit_in_the_tray_menu_ends_the_program_and_closes_the_web_host()
        {
            using (var app = new RunningApplication(("TestMode", 1)))
            {
                await RunningApplication.Client.GetStringAsync("Hello");

                app.Field<ToolStripMenuItem>("_exitMenuItem").PerformClick();

                Assert.True(app.WaitForExit(5000));
                await Assert.ThrowsAsync<HttpRequestException>(() => RunningApplication.Client.GetStringAsync("Hello"));
            }
        }

        [Fact]
        public void Dontstart_returns_at_once()
        {
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(ConnectorApplication).Assembly.Location}\" --dontstart") { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void Send(string line)
        {
            using (var pipe = new NamedPipeClientStream(".", "takecareconnector", PipeDirection.Out))
            {
                pipe.Connect(5000);
                using (var writer = new StreamWriter(pipe))
                {
                    writer.WriteLine(line);
                }
            }
            // The program opens the pipe anew after each message: give it that time.
            Thread.Sleep(300);
        }
    }
}
