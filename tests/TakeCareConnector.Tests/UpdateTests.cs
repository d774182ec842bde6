/*
 * Tests ApplicationUpdater against a Python update server (updateserver.py) run for each test on a
 * free port, serving a temp folder of package files. The tests cover version selection, the
 * handling of a package that is not a signed installer, the Configure endpoint that sets the
 * update address and shows the check menu item, and the About form. Package files are named by
 * product and version, and their contents are a fixed text that is not an installer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using TakeCareConnector.WebApi.Models;
using Xunit;

namespace TakeCareConnector.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task Check_offers_the_highest_newer_version_of_this_program_only()
        {
            // 99.1 must beat 99.0.2, so versions are compared as numbers, not by their last part.
            // othertool-100.0 is higher still but has a different name, so it is ignored.
            using (var server = new UpdateServer("takecareconnector-0.1.0.exe", "takecareconnector-99.1.exe", "takecareconnector-99.0.2.exe", "othertool-100.0.exe"))
            {
                var updater = new ApplicationUpdater { UpdateUri = server.Uri };
                UpdatePackage offered = null;
                var none = false;
                updater.PackageAvailable += (sender, package) => offered = package;
                updater.NoPackageAvailable += (sender, e) => none = true;

                await updater.CheckForUpdate();
                Assert.Equal(new Version(99, 1), offered.AppVersion);
                Assert.False(none);

                // Only 0.1.0 is left, which is not newer than the running program, so the next
                // check raises NoPackageAvailable.
                File.Delete(Path.Combine(server.Folder, "takecareconnector-99.1.exe"));
                File.Delete(Path.Combine(server.Folder, "takecareconnector-99.0.2.exe"));
                await updater.CheckForUpdate();
                Assert.True(none);
            }
        }

        [Fact]
        public async Task Unsigned_package_is_downloaded_then_deleted_and_nothing_is_started()
        {
            // The file holds plain text, not a signed installer.
            using (var server = new UpdateServer("takecareconnector-99.0.exe"))
            {
                var updater = new ApplicationUpdater { UpdateUri = server.Uri };
                var downloading = false;
                var installing = false;
                updater.DownloadingPackage += (sender, e) => downloading = true;
                updater.ExecutingInstaller += (sender, e) => installing = true;
                await updater.CheckForUpdate();

                // The download starts (DownloadingPackage fires), but the file is then removed and
                // ExecutingInstaller never fires.
                await updater.CompleteUpdateAsync();

                var downloads = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "downloads");
                Assert.True(downloading);
                Assert.False(File.Exists(Path.Combine(downloads, "setup.exe")));
                Assert.False(installing);
                // Directory.Delete without recursion throws on a folder that is not empty. It
                // therefore also checks that nothing else was left behind.
                Directory.Delete(downloads);
            }
        }

        [Fact]
        public async Task Configure_stores_the_update_url_and_offers_the_check()
        {
            using (var app = new RunningApplication(("TestMode", 1)))
            {
                var menuItem = app.Field<ToolStripMenuItem>("_checkForUpdateMenuItem");
                // The check item is hidden while no update address is stored.
                Assert.False(menuItem.Available);

                var response = await RunningApplication.Post("Configure", "{\"update-url\":\"http://127.0.0.1:8123/update/\"}");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("http://127.0.0.1:8123/update/", RegistrySettings.AutoUpdateUrl);
                // The menu item changes some time after the response, on the program's UI thread,
                // so the test polls for it.
                await RunningApplication.WaitFor(() => menuItem.Available);
                // The running updater takes the new address as well as the registry.
                Assert.Equal(new Uri("http://127.0.0.1:8123/update/"), app.Field<ApplicationUpdater>("_updater").UpdateUri);

                // A relative address is refused with BadRequest.
                var badUrl = await RunningApplication.Post("Configure", "{\"update-url\":\"update/\"}");
                Assert.Equal(HttpStatusCode.BadRequest, badUrl.StatusCode);
                Assert.Contains("An invalid update-url was specified", await badUrl.Content.ReadAsStringAsync());
                // This one is refused for its content type. The assertion after it shows the
                // stored address did not change.
                var wrongType = await RunningApplication.Post("Configure", "{\"update-url\":\"http://127.0.0.1:1/\"}", "text/plain");
                Assert.Equal(HttpStatusCode.BadRequest, wrongType.StatusCode);
                Assert.Equal("http://127.0.0.1:8123/update/", RegistrySettings.AutoUpdateUrl);
            }
        }

        [Fact]
        public void About_shows_the_name_version_and_image()
        {
            using (var form = new Forms.AboutForm())
            {
                Assert.Equal("TakeCare Connector", form.Controls["labelName"].Text);
                Assert.Equal("Version 1.0.0", form.Controls["labelVersion"].Text);
                Assert.NotNull(((PictureBox)form.Controls["pictureBoxLogo"]).Image);
            }
        }

        /// <summary>
        /// The update server's stand-in, stubs/updateserver.py, on a free port and a folder of packages of its own
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            private readonly Process _process;

            public UpdateServer(params string[] packages)
            {
                // A new GUID folder under temp gives each server its own package set.
                Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
                foreach (var package in packages)
                {
                    File.WriteAllText(Path.Combine(Folder, package), "not a signed installer");
                }
                // Binding to port 0 lets the OS choose a free port. The listener is stopped at
                // once so the Python server can bind to it.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                var port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                Uri = new Uri($"http://127.0.0.1:{port}/update/");
                _process = Process.Start(new ProcessStartInfo("python3", $"updateserver.py {port} \"{Folder}\"")
                                         {
                                             UseShellExecute = false,
                                             WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                                         });
                // Polls until the server answers with a success status. GetAsync(...).Result wraps
                // a refused connection in AggregateException, which counts as not ready yet.
                // Wait() makes the constructor block until the server is up or WaitFor fails.
                RunningApplication.WaitFor(() =>
                {
                    try
                    {
                        return new HttpClient().GetAsync(Uri).Result.IsSuccessStatusCode;
                    }
                    catch (AggregateException)
                    {
                        return false;
                    }
                }).Wait();
            }

            public string Folder { get; }

            public Uri Uri { get; }

            public void Dispose()
            {
                // Kills the server before the folder is deleted, so the process no longer serves
                // files from it.
                _process.Kill();
                Directory.Delete(Folder, true);
            }
        }
    }
}
