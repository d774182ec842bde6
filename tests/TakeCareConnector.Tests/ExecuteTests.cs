/*
 * Tests the Execute endpoint and the settings form from the outside. Each Execute test starts the
 * tray program with settings written to the registry, posts JSON to the web host, and reads the
 * log in the stub folder to see what command line the connector passed. The form tests drive
 * SettingsForm's controls by name and check the registry afterwards. They show that saving writes
 * every field, while the try button uses the typed values without saving them.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using TakeCareConnector.Common.Properties;
using TakeCareConnector.Forms;
using Xunit;

namespace TakeCareConnector.Tests
{
    public class ExecuteTests
    {
        /// <summary>
        /// The patient id has a dash and ten digits. The expected command lines below show it
        /// passed on as twelve digits with no dash.
        /// </summary>
        private const string OpenRecord = "{\"action\":\"openrecord\",\"patientid\":\"121212-1212\"}";
        private static readonly string StubFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dyalogrt");
        private static readonly string Log = Path.Combine(StubFolder, "dyalogrt.log");

        [Fact]
        public async Task Execute_opens_the_record_with_the_settings_and_the_patient_id()
        {
            // Removes a log left by an earlier run, so the assertion below can only pass on what
            // this request wrote.
            File.Delete(Log);
            using (new RunningApplication(("appPath", StubFolder), ("username", "doc1"), ("SystemId", "sys9")))
            {
                var response = await RunningApplication.Post("Execute", OpenRecord);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The workspace path is the configured appPath plus STARTER.DWS. "121212-1212"
                // arrives as "201212121212": the dash is dropped and "20" is put in front.
                Assert.Equal($"\"{StubFolder}/STARTER.DWS\" system=\"sys9\" action=\"openrecord\" username=\"doc1\" patientid=\"201212121212\"", File.ReadAllText(Log).Trim());
            }
        }

        [Fact]
        public async Task Execute_answers_why_it_opened_nothing()
        {
            // appPath is the test's own base directory, which has no stub. Requests that pass
            // validation therefore fail until TestMode is set.
            using (new RunningApplication(("appPath", AppDomain.CurrentDomain.BaseDirectory), ("username", "doc1"), ("SystemId", "sys9")))
            {
                // The content type is checked before the body: the same valid JSON is refused when
                // it is sent as text/plain.
                var wrongType = await RunningApplication.Post("Execute", OpenRecord, "text/plain");
                Assert.Equal(HttpStatusCode.BadRequest, wrongType.StatusCode);
                Assert.Contains("invalid content-type", await wrongType.Content.ReadAsStringAsync());

                var unknownAction = await RunningApplication.Post("Execute", "{\"action\":\"closerecord\",\"patientid\":\"1\"}");
                Assert.Equal(HttpStatusCode.BadRequest, unknownAction.StatusCode);

                var noRecordSystem = await RunningApplication.Post("Execute", OpenRecord);
                Assert.Equal(HttpStatusCode.InternalServerError, noRecordSystem.StatusCode);
                Assert.Contains(Resources.ErrorConfiguredApplicationDirectoryMissing, await noRecordSystem.Content.ReadAsStringAsync());

                // TestMode is written while the program is already running, and the next request
                // succeeds. The setting is therefore read per request, not once at startup.
                Microsoft.Win32.Registry.SetValue(RunningApplication.Key, "TestMode", 1);
                Assert.Equal(HttpStatusCode.OK, (await RunningApplication.Post("Execute", OpenRecord)).StatusCode);
            }
        }

        [Fact]
        public void Settings_form_saves_to_the_registry_and_says_so()
        {
            // Starts from an empty registry, so every value asserted below can only come from the
            // form.
            RunningApplication.ClearSettings();
            using (var form = new SettingsForm())
            {
                var saved = false;
                form.Saved += (sender, e) => saved = true;
                form.Show();
                form.Controls["textBoxSystemId"].Text = "sys9";
                form.Controls["textBoxUsername"].Text = "doc1";
                form.Controls["textBoxApplicationPath"].Text = StubFolder;
                ((CheckBox)form.Controls["checkBoxAllowRemoteWebRequests"]).Checked = true;

                ((Button)form.Controls["buttonSave"]).PerformClick();

                Assert.True(saved);
                Assert.Equal("sys9", RegistrySettings.SystemId);
                Assert.Equal("doc1", RegistrySettings.Username);
                Assert.Equal(StubFolder, RegistrySettings.ApplicationPath.FullName);
                Assert.True(RegistrySettings.AllowRemoteWebRequests);
                // No checkbox for this is set, so it keeps its default after the clear.
                Assert.False(RegistrySettings.NotifyOnRequestReceived);
                // Becomes true once system id, username and application path are all stored.
                Assert.True(RegistrySettings.IsConfigured);
            }
        }

        [Fact]
        public void Settings_form_tries_a_record_with_the_values_typed_in()
        {
            RunningApplication.ClearSettings();
            // The registry holds a valid path, yet the empty text box below still gives an error.
            // The try button reads the text box, not the registry.
            RegistrySettings.ApplicationPath = new DirectoryInfo(StubFolder);
            File.Delete(Log);
            using (var form = new SettingsForm())
            {
                form.Show();
                form.Controls["textBoxSystemId"].Text = "sys1";
                form.Controls["textBoxUsername"].Text = "doc2";
                form.Controls["textBoxPatientId"].Text = "19121212-1212";
                var tryButton = (Button)form.Controls["buttonTryOpenRecord"];
                var result = form.Controls["labelResult"];

                form.Controls["textBoxApplicationPath"].Text = "";
                tryButton.PerformClick();
                Assert.Equal(Resources.ErrorNoApplicationDirectorySelected, result.Text);
                Assert.False(File.Exists(Log));

                form.Controls["textBoxApplicationPath"].Text = StubFolder;
                tryButton.PerformClick();
                // With a four-digit year in the id, "19121212-1212" keeps its own century and
                // becomes "191212121212".
                Assert.Equal("The record was opened", result.Text);
                Assert.EndsWith("system=\"sys1\" action=\"openrecord\" username=\"doc2\" patientid=\"191212121212\"", File.ReadAllText(Log).Trim());
                // Still empty after a successful try, so trying a record saves nothing.
                Assert.Equal("", RegistrySettings.SystemId);
            }
        }
    }
}
