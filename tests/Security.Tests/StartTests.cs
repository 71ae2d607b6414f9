/*
 * Each test starts a ValmeTra agent through the Agent helper and checks what it produces:
 * production settings derived from the initial settings, a health endpoint, and a customer link to
 * a server. Because of await using, the agent is disposed at the end of every test.
 */
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json.Linq;
using ValmeTra.Security;

namespace ValmeTra.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task Start_WritesProductionSettingsWithTheListedPasswordsProtected()
        {
            await using var agent = await Agent.StartAsync();

            var initial = JObject.Parse(File.ReadAllText(agent.InitialSettingsFile));
            var production = JObject.Parse(File.ReadAllText(Path.Combine(agent.Folder, "appsettings.Production.json")));
            // Each listed password must differ from its initial text and unprotect back to it.
            // After the plain text is put back, the whole document must equal the initial one,
            // which shows that no other value changed.
            foreach (var (section, key) in new[] { ("Ldap", "Password"), ("ClientCertificate", "Password") })
            {
                var protectedText = (string)production[section]![key]!;
                Assert.NotEqual((string)initial[section]![key]!, protectedText);
                production[section]![key] = EncryptionHelper.Protector.Unprotect(protectedText);
            }
            Assert.True(JToken.DeepEquals(initial, production));
            Assert.True(Directory.Exists(Path.Combine(agent.Folder, "Update")));
        }

        [Fact]
        public async Task HealthCheck_AnswersOkAndEchoesTheRouteValue()
        {
            await using var agent = await Agent.StartAsync();
            using var http = new HttpClient();

            Assert.Equal("Ok", await http.GetStringAsync(agent.HealthUrl + "/Dashboard"));
            Assert.Equal("abc", await http.GetStringAsync(agent.HealthUrl + "/test/abc"));
        }

        [Fact]
        public async Task Link_CarriesTheCustomerHeaders_ComesBackAfterTheServiceRestarts_AndClosesOnStop()
        {
            // The callback edits the settings before the start. It sets CustomerId so that the
            // connect request can be checked for it.
            await using var agent = await Agent.StartAsync((agent, settings) => settings["Service"]!["CustomerId"] = "customer-link");
            Assert.Contains("customer_id=customer-link", agent.Connected);
            Assert.Matches(@"customer_ip=\d+\.\d+\.\d+\.\d+", agent.Connected);
            Assert.Contains("AgentVersion=1.0.0.0", agent.Connected);

            // After the server restarts, the agent must reconnect on its own; WaitFor blocks until
            // a new connect entry appears, with 15 passed as its limit.
            await agent.RestartServerAsync();
            agent.WaitFor("connect", 15);

            // A clean stop must return exit code 0 and close the link with NormalClosure.
            Assert.Equal(0, await agent.StopAsync());
            Assert.Equal("closed NormalClosure", agent.WaitFor("closed"));
        }
    }
}
