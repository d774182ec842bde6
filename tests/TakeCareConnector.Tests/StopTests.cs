/*
 * Tests how the program ends, and the named pipe "takecareconnector" that it listens on for
 * commands. Some tests start the built executable under mono as a separate process and write lines
 * to the pipe. Others use RunningApplication, to check that the tray Exit item stops the web host,
 * and that a second pipe server does not busy-wait while the first one holds the pipe.
 */
using System;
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
        public void Shutdown_on_the_pipe_ends_the_running_program_and_other_messages_do_not()
        {
            RunningApplication.ClearSettings();
            using (var program = StartProgram(""))
            {
                // Neither line is a shutdown the program accepts: one has a different first field,
                // the other a different command. The process must keep running.
                Send("ANOTHER-SECRET;shutdown;");
                Send("PIPE-SECRET-PLACEHOLDER;restart;");
                Assert.False(program.WaitForExit(1000));

                // A shutdown sent through the program's own pipe client ends the process with exit
                // code 0.
                Assert.True(PipeClient.TrySend("shutdown"));
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
        }

        [Fact]
        public void Second_pipe_server_waits_without_spinning_while_the_pipe_is_taken()
        {
            using (new RunningApplication())
            {
                // The RunningApplication already holds the pipe, so this server cannot take it.
                var second = new PipeServer();
                second.Start();
                var processorTime = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                // Less than half a second of CPU over a one-second sleep shows the waiting server
                // is not spinning.
                Assert.True(Process.GetCurrentProcess().TotalProcessorTime - processorTime < TimeSpan.FromMilliseconds(500));
                second.Stop();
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
                // The Hello request fails, which shows the web host closed together with the
                // program.
                await Assert.ThrowsAsync<HttpRequestException>(() => RunningApplication.Client.GetStringAsync("Hello"));
            }
        }

        [Fact]
        public void Dontstart_returns_at_once()
        {
            using (var program = StartProgram("--dontstart"))
            {
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
        }

        private static Process StartProgram(string arguments)
        {
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TakeCareConnector.exe");
            // Runs the built executable under mono, with no shell, so the Process can be waited on
            // and its exit code read.
            return Process.Start(new ProcessStartInfo("mono", $"\"{program}\" {arguments}") { UseShellExecute = false });
        }

        private static void Send(string line)
        {
            using (var pipe = new NamedPipeClientStream(".", "takecareconnector", PipeDirection.Out))
            {
                // Waits up to ten seconds for the program's pipe server.
                pipe.Connect(10000);
                using (var writer = new StreamWriter(pipe))
                {
                    // Disposing the writer flushes this line and closes the pipe.
                    writer.WriteLine(line);
                }
            }
            // The program opens the pipe anew after each message: give it that time.
            Thread.Sleep(300);
        }
    }
}
