/*
 * Each test starts its own agent and sends it frames with a Command field through
 * ManagementServer. It then checks the JSON reply or what follows it: link lines in the output,
 * files in the agent's folder and the recorded service status. Files for the update commands are
 * written into the test process's working directory, which the server serves under /files/. Send
 * takes the next reply, so a command that draws no reply shows up as the following command's reply
 * arriving in its place.
 */
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ValmeTra.Security;

namespace ValmeTra.Tests
{
    /// <summary>
    /// Commands (ClientAction) sent by the stand-in management service, one agent a test.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Joins the parts under the agent's folder, so Read(agent, "Update", "x.a") reads
        /// Folder/Update/x.a.
        /// </summary>
        private static string Read(Agent agent, params string[] path)
        {
            return File.ReadAllText(Path.Combine(agent.Folder, Path.Combine(path)));
        }

        [Fact]
        public async Task LinkCommands_CloseTheLinkAndReopenItAsTheyTell()
        {
            await using var agent = await Agent.StartAsync();

            Assert.True((bool)(await agent.Send(new { Command = "Reconnect" }))["Success"]!);
            agent.WaitFor("closed");
            // Reconnect closes the link and the agent relinks within 3 seconds; Pause below allows
            // 10.
            agent.WaitFor("connect", 3);

            Assert.True((bool)(await agent.Send(new { Command = "Pause" }))["Success"]!);
            agent.WaitFor("closed");
            agent.WaitFor("connect", 10);

            Assert.True((bool)(await agent.Send(new { Command = "Disconnect" }))["Success"]!);
            agent.WaitFor("closed");
            // After Disconnect no line at all arrives for 7 seconds, which shows the agent has not
            // relinked.
            Assert.False(agent.Output.TryTake(out _, TimeSpan.FromSeconds(7)));
        }

        [Fact]
        public async Task UpdateAndRestart_BringTheDownloadedFilesBesideTheAgent()
        {
            await using var agent = await Agent.StartAsync();
            // A random name keeps these files apart from those of other runs in the shared working
            // directory.
            var name = Guid.NewGuid().ToString("N");
            File.WriteAllText(name + ".a", "first");
            File.WriteAllText(name + ".b", "second");
            try
            {
                await agent.Send(new { Command = "Update", Result = $"{agent.Server.Address}/files/{name}.a" });
                // Update alone leaves the download in the Update subfolder; Restart then brings it
                // beside the agent.
                Assert.Equal("first", Read(agent, "Update", name + ".a"));

                await agent.Send(new { Command = "Restart" });
                Programs.Until(() => File.Exists(Path.Combine(agent.Folder, name + ".a")));

                await agent.Send(new { Command = "UpdateAndRestart", Result = $"{agent.Server.Address}/files/{name}.b" });
                // After the restart the state file must read exactly "ValmeTra Running", and the
                // Update folder must be empty.
                Programs.Until(() => File.Exists(Path.Combine(agent.Folder, name + ".b")) && Read(agent, "services.state").Trim() == "ValmeTra Running");
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(agent.Folder, "Update")));
            }
            finally
            {
                File.Delete(name + ".a");
                File.Delete(name + ".b");
            }
        }

        [Fact]
        public async Task SendConfigAndSendLogs_ReturnTheSettingsAndTodaysLog()
        {
            await using var agent = await Agent.StartAsync();

            var settings = JObject.Parse((string)(await agent.Send(new { Command = "SendConfig" }))["Data"]!);
            // The password comes back protected; unprotecting it with EncryptionHelper.Protector
            // in the test process gives Pa55word!.
            Assert.Equal("Pa55word!", EncryptionHelper.Protector.Unprotect((string)settings["Ldap"]!["Password"]!));

            var log = (string)(await agent.Send(new { Command = "SendLogs" }))["Data"]!;
            Assert.Contains("Link to the management service: Open", log);
        }

        [Fact]
        public async Task Uploads_ChangeTheSettingsAtTheNextStartAndTheLoggingAtOnce()
        {
            await using var agent = await Agent.StartAsync();
            var settings = JObject.Parse(Read(agent, "appsettings.Initial.json"));
            settings["Service"]!["CustomerId"] = "customer-uploaded";

            await agent.Send(new { Command = "UploadConfig", Result = settings.ToString() });
            // The uploaded settings take effect only after a stop and start. StopAsync expects
            // exit code 0 after SIGTERM, and the new connect headers must carry
            // customer_id=customer-uploaded.
            Assert.Equal(0, await agent.StopAsync());
            agent.Run();
            Assert.Contains("customer_id=customer-uploaded", agent.Connected);
            Assert.Equal("customer-uploaded", (string?)JObject.Parse(Read(agent, "appsettings.Production.json"))["Service"]!["CustomerId"]);

            // The uploaded NLog config writes to uploaded-<date>.log and puts UPLOADED where the
            // timestamp was, so a log line in that layout proves the new config is in use.
            var logging = Read(agent, "nlog.config").Replace("${shortdate}.log", "uploaded-${shortdate}.log").Replace("${longdate}", "UPLOADED");
            await agent.Send(new { Command = "UploadNLogConfig", Result = logging });
            await Task.Delay(2000);
            await agent.Send(new { Command = "Pause" });
            // Pause makes the agent relink, which logs the link line again under the uploaded
            // config.
            agent.WaitFor("connect", 10);
            Assert.Contains("UPLOADED INFO ValmeTra.Program Link to the management service: Open", (string)(await agent.Send(new { Command = "SendLogs" }))["Data"]!);

            await agent.Send(new { Command = "UploadConfigAndRestart", Result = settings.ToString().Replace("customer-uploaded", "customer-again") });
            // Send has already awaited the reply here, so UploadConfigAndRestart has written
            // appsettings.Initial.json by the time it answers; the service must then end up
            // recorded as Running.
            Assert.Contains("customer-again", Read(agent, "appsettings.Initial.json"));
            Programs.Until(() => File.Exists(Path.Combine(agent.Folder, "services.state")) && Read(agent, "services.state").Trim() == "ValmeTra Running");
        }

        [Fact]
        public async Task SendCertInfo_ListsTheInstalledClientCertificate()
        {
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest($"CN=agent-{Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                await using var agent = await Agent.StartAsync((agent, settings) =>
                {
                    // configure runs before the agent starts, so client.pfx and its password are
                    // in place for the agent's first start.
                    File.WriteAllBytes(Path.Combine(agent.Folder, "client.pfx"), certificate.Export(X509ContentType.Pkcs12, "pfx-password"));
                    settings["ClientCertificate"]!["Password"] = "pfx-password";
                });
                store.Open(OpenFlags.ReadWrite);
                // The test never adds the certificate to a store itself, so finding it in the
                // current user's My store shows the agent installed it.
                Assert.NotEmpty(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));

                var data = (await agent.Send(new { Command = "SendCertInfo" }))["Data"]!;
                Assert.Equal("My", (string?)data["Name"]);
                Assert.Contains(data["Certificates"]!, model => (string?)model["Thumbprint"] == certificate.Thumbprint && (string?)model["Subject"] == certificate.Subject);
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        [Fact]
        public async Task ServiceStopAndStart_TurnTheDirectoryRequestsOffAndOn()
        {
            await using var agent = await Agent.StartAsync();

            await agent.Send(new { Command = "ServiceStop" });
            await agent.Server.SendAsync("{\"operation\":\"GetAllUsers\"}");
            // After ServiceStop the GetAllUsers frame gets no reply, so the next reply read is the
            // one to SendConfig.
            Assert.Equal("SendConfig", (string?)(await agent.Send(new { Command = "SendConfig" }))["Command"]);

            await agent.Send(new { Command = "ServiceStart" });
            // After ServiceStart a directory request is answered again.
            Assert.Equal("GetAllUsers", (string?)(await agent.Send(new { operation = "GetAllUsers" }))["Command"]);
        }

        [Fact]
        public async Task Commands_NoneIsNotAnsweredAndAnUnknownOneIsInvalid()
        {
            await using var agent = await Agent.StartAsync();

            await agent.Server.SendAsync("{\"Command\":\"None\"}");
            var reply = await agent.Send(new { Command = "Bogus" });

            // None draws no reply, so the reply read here is Bogus's, which echoes its name and
            // fails.
            Assert.Equal("Bogus", (string?)reply["Command"]);
            Assert.False((bool)reply["Success"]!);
            Assert.Equal("Operation is invalid", (string?)reply["Message"]);
        }
    }
}
