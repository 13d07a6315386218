/*
 * End-to-end tests of the running service over HTTPS. The RunningService fixture resets the
 * download area and the stored status, starts the service through bash, gathers its output, and
 * polls the home page until it answers, for about a minute at most. Tests go through Send, which
 * checks the status code and returns the body. Some tests call the service's classes directly in
 * the test process (FolderManager, ModuleStatusManager, InstallationSchedule, UploadController),
 * working on the same folders as the running service. At the end the fixture sends SIGINT and
 * kills the process if it has not exited within 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using LLEAPSimulatorUpdateService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// The service as the README starts it (003_LLEAPSimulatorUpdateService/start.sh), without
    /// a baseboard, for the whole class; stopped with Ctrl-C (SIGINT) at the end.
    /// </summary>
    public class RunningService : IDisposable
    {
        public readonly Process Process;
        public readonly StringBuilder Output = new StringBuilder();
        public readonly HttpClient Client;

        public RunningService()
        {
            // Each run starts from an empty download area and an idle service.
            if (Directory.Exists(FolderManager.GetDownloadArea()))
                Directory.Delete(FolderManager.GetDownloadArea(), true);
            // Set before the process starts; StatusEndpointsAnswer expects the status "idle".
            RegistryAccess.SetServiceStatus(ServiceStatusEnum.idle);
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            Process = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "003_LLEAPSimulatorUpdateService", "start.sh") + " -skipBaseboard")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The handlers run on threads other than the test's and may run at once, so both
            // streams append to one builder under a lock; the text goes into the timeout message.
            Process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();

            // The user is lsuc and the password is the host name that DNS gives for localhost;
            // HomePageAnswersAndWrongPasswordIsRefused checks that another password is refused.
            Client = Login("lsuc", Dns.GetHostEntry("localhost").HostName);
            // Up to 120 tries 500 ms apart, about 60 seconds; the first success answer from the
            // home page ends the wait, and the AggregateException that .Result throws while the
            // request fails is swallowed so the loop tries again.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (Client.GetAsync("").Result.IsSuccessStatusCode)
                        return;
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("The service did not answer: " + Output);
        }

        public HttpClient Login(string user, string password)
        {
            // The service's certificate is self-signed.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = delegate { return true; } };
            var client = new HttpClient(handler) { BaseAddress = new Uri("https://localhost:44300/"), Timeout = TimeSpan.FromSeconds(30) };
            // Basic authentication: the base64 of "user:password" encoded as UTF-8.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            return client;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                // The kill command sends SIGINT, as Ctrl-C would, so the service can shut down by
                // itself; the process is killed only if it is still running 30 seconds later.
                Process.Start("kill", "-INT " + Process.Id).WaitForExit();
                if (!Process.WaitForExit(30000))
                    Process.Kill();
            }
        }
    }

    public class ServiceTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;

        public ServiceTests(RunningService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Every request carries a StringContent body, an empty one by default, even a GET; the
        /// call blocks on .Result.
        /// </summary>
        private string Send(HttpMethod method, string path, HttpStatusCode expected, string body = "")
        {
            HttpResponseMessage response = service.Client.SendAsync(new HttpRequestMessage(method, path) { Content = new StringContent(body) }).Result;
            Assert.Equal(expected, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void HomePageAnswersAndWrongPasswordIsRefused()
        {
            Assert.Contains("LLEAP Simulator Update Service", Send(HttpMethod.Get, "", HttpStatusCode.OK));
            Assert.Equal(HttpStatusCode.Unauthorized, service.Login("lsuc", "wrong").GetAsync("api/status").Result.StatusCode);
        }

        [Fact]
        public void StatusEndpointsAnswer()
        {
            JObject status = JObject.Parse(Send(HttpMethod.Get, "api/status", HttpStatusCode.OK));
            Assert.Equal("idle", (string)status["status"]);
            Assert.Equal("LLEAP", (string)status["modules"][0]["idmodule"]);

            Assert.Equal("LLEAP", (string)JObject.Parse(Send(HttpMethod.Get, "api/status/module/LLEAP", HttpStatusCode.OK))["idmodule"]);
            // An unknown module answers 200 with the JSON body null rather than an error status.
            Assert.Equal("null", Send(HttpMethod.Get, "api/status/module/NoSuchModule", HttpStatusCode.OK));
            Send(HttpMethod.Get, "api/status/lastinstall", HttpStatusCode.OK);
            Send(HttpMethod.Get, "api/status/schedule", HttpStatusCode.OK);
            Assert.Equal("false", Send(HttpMethod.Get, "api/status/internet", HttpStatusCode.OK));
            Send(HttpMethod.Post, "api/status/checkwinupdates", HttpStatusCode.NoContent);

            // The log comes newest first.
            string[] log = JArray.Parse(Send(HttpMethod.Get, "api/status/log", HttpStatusCode.OK)).ToObject<string[]>();
            Assert.Contains(log, line => line.Contains("GetInternetConnectivity"));
            // Lines that start with "20" are taken as timestamped; their first 23 characters
            // compare ordinally in time order, so the first line sorting after the last one means
            // the newest comes first.
            string[] stamped = Array.FindAll(log, line => line.StartsWith("20"));
            Assert.True(string.CompareOrdinal(stamped[0].Substring(0, 23), stamped[stamped.Length - 1].Substring(0, 23)) > 0);
        }

        [Fact]
        public void DeleteRefusesAnIdOutsideTheDownloadArea()
        {
            Send(HttpMethod.Delete, "api/upload/HeadBoard/delete", HttpStatusCode.Accepted);
            // A client collapses ".." in a URL, so the controller gets that id directly.
            var controller = new Controllers.UploadController { Request = new HttpRequestMessage(), Configuration = new System.Web.Http.HttpConfiguration() };
            Assert.Equal(HttpStatusCode.BadRequest, controller.Delete("..").StatusCode);
        }

        [Fact]
        public void InstallSettingsAreTaken()
        {
            // "client" stands for the caller's address, which the service logs.
            Send(HttpMethod.Post, "api/install/setinternetproxy?ipOrClient=client&port=3128", HttpStatusCode.OK);
            string[] log = JArray.Parse(Send(HttpMethod.Get, "api/status/log", HttpStatusCode.OK)).ToObject<string[]>();
            int request = Array.FindIndex(log, line => line.Contains("SetInstallationInternetProxy : client : 3128"));
            // The log is newest first, so log.Take(request) holds the lines written after the
            // request line; the conversion of "client" is expected among them.
            Assert.Contains(log.Take(request), line => line.Contains("Converted client to ip 127.0.0.1"));
            Send(HttpMethod.Post, "api/install/setinternetproxy?ipOrClient=&port=0", HttpStatusCode.OK);

            // The schedule file is written directly, so clearschedule has a file on disk to
            // remove.
            File.WriteAllText(FolderManager.GetInstallationSchedulePath(), "{}");
            Send(HttpMethod.Delete, "api/install/clearschedule", HttpStatusCode.OK);
            Assert.False(File.Exists(FolderManager.GetInstallationSchedulePath()));
        }

        [Fact]
        public void SwaggerDescribesUploadsAsFiles()
        {
            JToken paths = JObject.Parse(Send(HttpMethod.Get, "swagger/docs/v1", HttpStatusCode.OK))["paths"];
            foreach (var upload in new[] { new { Path = "manifest", Name = "manifestFile", Type = "multipart/form-data" },
                new { Path = "payload", Name = "payloadFile", Type = "multipart/form-data" } })
            {
                // For each upload endpoint the last parameter has to be a formData file with the
                // expected name, and the operation has to accept multipart/form-data.
                JToken operation = paths["/api/upload/{idpackage}/" + upload.Path]["post"];
                JToken file = operation["parameters"].Last;
                Assert.Equal(upload.Name + " formData file", file["name"] + " " + file["in"] + " " + file["type"]);
                Assert.Contains(upload.Type, operation["consumes"].ToObject<string[]>());
            }
        }
    
        /// <summary>
        /// The hash as lowercase hex without dashes, compared by the service with the manifest's
        /// hash.
        /// </summary>
        private static string Md5(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void FirmwareUploadIsVerifiedByItsMd5()
        {
            // One data record of 4 bytes at address 0, then the end-of-file record; its checksum
            // F2 is (-(04+00+00+00+01+02+03+04)) & 0xFF = (-14) & 0xFF.
            const string hex = ":0400000001020304F2\n:00000001FF\n";
            string manifest = "{\"identifier\":\"ValveBoard\",\"version\":\"1.2.0.0\",\"updater\":\"PIC24HexParser\",\"filename\":\"valve.hex\",\"md5Hash\":\"" + Md5(hex) + "\"}";
            Send(HttpMethod.Post, "api/upload/ValveBoard/manifest", HttpStatusCode.OK, manifest);
            // The payload is sent as the plain request body; the answer is the module's status,
            // with an empty action_error when it was accepted.
            JObject module = JObject.Parse(Send(HttpMethod.Post, "api/upload/ValveBoard/payload", HttpStatusCode.OK, hex));
            Assert.Equal("", (string)module["action_error"]);
            Assert.Equal("1.2.0.0", (string)JObject.Parse(Send(HttpMethod.Get, "api/status/module/ValveBoard", HttpStatusCode.OK))["firmware_manifest"]["version"]);
            string firmware = Path.Combine(FolderManager.GetModuleDownloadArea("ValveBoard"), "ValveBoard.firmware.hex");
            Assert.True(File.Exists(firmware));

            // A newer manifest whose payload fails leaves no firmware to install under its version.
            Send(HttpMethod.Post, "api/upload/ValveBoard/manifest", HttpStatusCode.OK, manifest.Replace("1.2.0.0", "1.3.0.0"));
            // The appended text changes the MD5, so the upload answers 400, and the file stored
            // for the earlier version is gone as well.
            module = JObject.Parse(Send(HttpMethod.Post, "api/upload/ValveBoard/payload", HttpStatusCode.BadRequest, hex + "corrupted"));
            Assert.Equal("Upload verification failed", (string)module["action_error"]);
            Assert.False(File.Exists(firmware));
        }

        [Fact]
        public void UnsignedSoftwareIsRefusedAndItsInstallEndsInError()
        {
            const string payload = "MZ not a signed installer";
            // md5 and size_bytes match the payload, so the failure asserted below does not come
            // from these checks.
            string manifest = "{\"idpackage\":\"SimTool\",\"version\":\"1.0.0\",\"md5\":\"" + Md5(payload) + "\",\"size_bytes\":" + payload.Length + ",\"payload_format\":\"exe\"}";
            Send(HttpMethod.Post, "api/upload/SimTool/manifest", HttpStatusCode.OK, manifest);
            JObject module = JObject.Parse(Send(HttpMethod.Post, "api/upload/SimTool/payload", HttpStatusCode.BadRequest, payload));
            Assert.Equal("Upload verification failed", (string)module["action_error"]);

            Send(HttpMethod.Post, "api/install/start/SimTool", HttpStatusCode.OK);
            // Polls up to 50 times, 200 ms apart, about 10 seconds, until the module shows
            // action_executed.
            for (int i = 0; i < 50 && !(bool)JObject.Parse(Send(HttpMethod.Get, "api/status/module/SimTool", HttpStatusCode.OK))["action_executed"]; i++)
                Thread.Sleep(200);
            JObject result = JObject.Parse(Send(HttpMethod.Get, "api/status/lastinstall", HttpStatusCode.OK));
            Assert.Equal("SimTool", (string)result["executed"][0]["idmodule"]);
            Assert.Equal("Upload verification failed", (string)result["executed"][0]["error"]);
            // Once the failed install has run, no schedule is left and the endpoint answers null.
            Assert.Equal("null", Send(HttpMethod.Get, "api/status/schedule", HttpStatusCode.OK));
        }

        [Fact]
        public void InstallOfAllSchedulesAPackageThatSortsAfterOneItMayNotInstall()
        {
            // An installed application with no update, then an uploaded package.
            var modules = new ModuleStatusManager();
            modules.UpdateStatus("AppA", status => status.version = "1.0");
            modules.UpdateStatus("SimTool", status => status.package_manifest = new Models.InstallationPackageManifest { idpackage = "SimTool", version = "1.0.0" });
            var schedule = new InstallationSchedule();
            // This is the FirmwareManager of the test process, not the one of the running service.
            schedule.AddNonLLEAP(ServiceImplementation.FirmwareManager, modules);
            Assert.Equal("SimTool", schedule.scheduled.Single().idmodule);
        }

        [Fact]
        public void StartTakesFirmwareWithoutManifestInAFolderThatNamesNoBoard()
        {
            string folder = FolderManager.GetModuleDownloadArea("OldNode");
            // A firmware file with no manifest next to it, in a folder whose name is not a known
            // board.
            File.WriteAllText(Path.Combine(folder, "OldNode.firmware.hex"), ":00000001FF\n");
            var modules = new ModuleStatusManager();
            modules.Initialize(ServiceImplementation.FirmwareManager);
            // The folder is removed right after Initialize has read it, so it is not seen by later
            // tests or runs.
            Directory.Delete(folder, true);
            Assert.Equal("STM32Gen2HexParser", modules.GetStatus("OldNode").firmware_manifest.updater);
        }

        [Fact]
        public void InstallWithNothingToInstallAndWindowsUpdateOfflineAnswerNotFound()
        {
            // No board answers here, so a board's firmware has no version to replace.
            Send(HttpMethod.Post, "api/install/start/HeadBoard", HttpStatusCode.NotFound);
            JObject answer = JObject.Parse(Send(HttpMethod.Post, "api/install/windowsupdate", HttpStatusCode.NotFound));
            Assert.Contains("WebException", (string)answer["servicing_status"]["windows_updates_available"]["error"]);
            Assert.False((bool)JObject.Parse(Send(HttpMethod.Get, "api/status", HttpStatusCode.OK))["servicing_status"]["windows_update_running"]);
        }
    }
}
