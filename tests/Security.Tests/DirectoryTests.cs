/*
 * One agent is shared by every test in DirectoryTests through the LinkedAgent class fixture. Each
 * test sends directory requests as frames with an operation field and checks the reply through
 * AssertReply. xUnit builds a new DirectoryTests for each test, so each test gets a fresh random
 * name, and the users and groups it creates stay apart from those of other tests in the same
 * agent. Tests therefore check only their own entries and must not assume the directory is empty.
 */
using Newtonsoft.Json.Linq;

namespace ValmeTra.Tests
{
    /// <summary>
    /// xUnit calls InitializeAsync once before the first test of the class and DisposeAsync after
    /// the last, so the agent is started only once for the whole class.
    /// </summary>
    public sealed class LinkedAgent : IAsyncLifetime
    {
        public Agent Agent { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            Agent = await Agent.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Agent.DisposeAsync();
        }
    }

    /// <summary>
    /// Directory requests sent by the stand-in management service to one agent, each test with users of its own.
    /// </summary>
    public class DirectoryTests : IClassFixture<LinkedAgent>
    {
        private readonly Agent agent;
        /// <summary>
        /// The name is "u" plus 8 hex digits, such as u3f2a9c1b.
        /// </summary>
        private readonly string name = "u" + Guid.NewGuid().ToString("N")[..8];

        public DirectoryTests(LinkedAgent linked)
        {
            agent = linked.Agent;
        }

        private Task<JObject> AddPerson(string samAccountName, string surname = "Doe")
        {
            // CN is derived from the account name, so for u3f2a9c1b it is "u3f2a9c1b Name"; the
            // tests expect that value back as both CN and displayName.
            return agent.Send(new { operation = "AddPerson", SAMAccountName = samAccountName, CN = samAccountName + " Name", SN = surname, UserPassword = "Pa55word!", primaryEmail = samAccountName + "@example.org", department = "R&D" });
        }

        private Task<JObject> GetPerson(string samAccountName, string attributeList = "")
        {
            return agent.Send(new { operation = "GetPerson", SAMAccountName = samAccountName, AttributeList = attributeList });
        }

        private static void AssertReply(JObject reply, string command, bool success, string? message, string? errorCode = null)
        {
            Assert.Equal(command, (string?)reply["Command"]);
            Assert.Equal(success, (bool)reply["Success"]!);
            Assert.Equal(message, (string?)reply["Message"]);
            // errorCode defaults to null, so a success reply must carry no ErrorCode, and Message
            // must match exactly.
            Assert.Equal(errorCode, (string?)reply["ErrorCode"]);
        }

        [Fact]
        public async Task AddPerson_CreatesTheUserWithItsOtherAttributes()
        {
            AssertReply(await AddPerson(name), "AddPerson", true, "Create Operation Success");

            // Attributes come back as arrays keyed by the requested names, and the tests read the
            // first value of each.
            var user = (await GetPerson(name, "displayName,department,userAccountControl"))["Data"]!;
            Assert.Equal(name + " Name", (string?)user["CN"]);
            Assert.Equal(name + " Name", (string?)user["Attributes"]!["displayName"]![0]);
            Assert.Equal("R&D", (string?)user["Attributes"]!["department"]![0]);
            Assert.Equal("512", (string?)user["Attributes"]!["userAccountControl"]![0]);
        }

        [Fact]
        public async Task GetPerson_ReturnsTheUserWithTheListedAttributes()
        {
            await AddPerson(name);

            var reply = await GetPerson(name, "Guid,pwdLastSet");

            AssertReply(reply, "GetPerson", true, "Search Operation Success");
            var user = reply["Data"]!;
            // UID carries the SAMAccountName and PrimaryEmail carries the primaryEmail sent at
            // creation; Guid must parse as a GUID and pwdLastSet as a long.
            Assert.Equal(name, (string?)user["UID"]);
            Assert.Equal("Doe", (string?)user["SN"]);
            Assert.Equal(name + "@example.org", (string?)user["PrimaryEmail"]);
            Assert.True(Guid.TryParse((string?)user["Attributes"]!["Guid"]![0], out _));
            Assert.True(long.TryParse((string?)user["Attributes"]!["pwdLastSet"]![0], out _));
        }

        [Fact]
        public async Task SearchPerson_MatchesWildcards()
        {
            await AddPerson(name + "a", name + "Doe");
            await AddPerson(name + "b", name + "Dorsey");
            await AddPerson(name + "c", name + "Smith");

            // The surnames start with the test's name, so the pattern name+"Do*" matches Doe and
            // Dorsey but not Smith, nor any other test's users. The UIDs are sorted before
            // comparing, so the reply's order is not relied upon.
            var reply = await agent.Send(new { operation = "SearchPerson", SN = name + "Do*" });

            AssertReply(reply, "SearchPerson", true, "Search Operation Success");
            Assert.Equal(new[] { name + "a", name + "b" }, reply["Data"]!.Select(user => (string?)user["UID"]).Order());
        }

        [Fact]
        public async Task GetAllUsers_ListsTheUsers()
        {
            await AddPerson(name);

            var reply = await agent.Send(new { operation = "GetAllUsers" });

            AssertReply(reply, "GetAllUsers", true, "Search Operation Success");
            // Contains is used rather than an exact list, since the shared agent also holds other
            // tests' users.
            Assert.Contains(name, reply["Data"]!.Select(user => (string?)user["UID"]));
        }

        [Fact]
        public async Task ModifyPersonAttribute_WritesTheAttribute()
        {
            await AddPerson(name);

            // The attribute to write travels as an extra field beside SAMAccountName, here title.
            AssertReply(await agent.Send(new { operation = "ModifyPersonAttribute", SAMAccountName = name, title = "Engineer" }), "ModifyPersonAttribute", true, "Modify User Attribute Operation Success");

            var attributes = (await GetPerson(name, "title,pwdLastSet"))["Data"]!["Attributes"]!;
            Assert.Equal("Engineer", (string?)attributes["title"]![0]);
        }

        [Fact]
        public async Task ModifyPersonPassword_SetsANewPassword()
        {
            await AddPerson(name);
            var before = (string?)(await GetPerson(name, "pwdLastSet"))["Data"]!["Attributes"]!["pwdLastSet"]![0];

            AssertReply(await agent.Send(new { operation = "ModifyPersonPassword", SAMAccountName = name, UserPassword = "N3w-Pa55word!" }), "ModifyPersonPassword", true, "Set Password Operation Success");

            // Setting a password must change pwdLastSet, which is read before and after.
            Assert.NotEqual(before, (string?)(await GetPerson(name, "pwdLastSet"))["Data"]!["Attributes"]!["pwdLastSet"]![0]);
        }

        [Fact]
        public async Task RemovePerson_DeletesTheUser()
        {
            await AddPerson(name);

            AssertReply(await agent.Send(new { operation = "RemovePerson", SAMAccountName = name }), "RemovePerson", true, "Delete Operation Success");

            // Once removed, the user is no longer found, and the reply has Success false with 404.
            AssertReply(await GetPerson(name), "GetPerson", false, "Search Operation with NO RESULTS", "404");
        }

        [Fact]
        public async Task CreateSecurityGroup_CreatesTheGroupOnce()
        {
            AssertReply(await agent.Send(new { operation = "CreateSecurityGroup", CN = name }), "CreateSecurityGroup", true, "Create Operation Success");

            // A second group with the same CN is refused with 409.
            AssertReply(await agent.Send(new { operation = "CreateSecurityGroup", CN = name }), "CreateSecurityGroup", false, "The object already exists.", "409");
        }

        [Fact]
        public async Task Requests_AnswerTheirErrors()
        {
            // The message names only the mandatory fields that are missing, in the order CN, SN,
            // UserPassword: one missing field gives "SN is (are)", three give the full list.
            AssertReply(await agent.Send(new { operation = "AddPerson", SAMAccountName = name, CN = name, UserPassword = "Pa55word!" }), "AddPerson", false, "SN is (are) mandatory in POST data", "400");
            AssertReply(await agent.Send(new { operation = "AddPerson", SAMAccountName = name }), "AddPerson", false, "CN, SN, UserPassword is (are) mandatory in POST data", "400");
            // title alone is not a search attribute, while SN is, as SearchPerson_MatchesWildcards
            // shows.
            AssertReply(await agent.Send(new { operation = "SearchPerson", title = "Engineer" }), "SearchPerson", false, "Search attribute is missing", "400");
            AssertReply(await agent.Send(new { operation = "ModifyPersonAttribute", SAMAccountName = name }), "ModifyPersonAttribute", false, "Modify attribute is missing", "400");
            AssertReply(await agent.Send(new { operation = "Dance" }), "Dance", false, "Operation is invalid", "400");
            // This runs before the user exists, so changing its password finds no record; moving
            // it after AddPerson would change the result.
            AssertReply(await agent.Send(new { operation = "ModifyPersonPassword", SAMAccountName = name, UserPassword = "x" }), "ModifyPersonPassword", false, "Search Operation with NO RESULTS", "404");

            await AddPerson(name);
            AssertReply(await AddPerson(name), "AddPerson", false, "The object already exists.", "409");

            await agent.Send(new { operation = "AddPerson", SAMAccountName = name + "x", CN = name, SN = "Doe", UserPassword = "Pa55word!" });
            // The second user's CN equals the first user's account name, and GetPerson by that
            // name then finds two records and answers 409 "Multiple record found".
            AssertReply(await GetPerson(name), "GetPerson", false, "Multiple record found", "409");
        }
    }
}
