/*
 * Turns text frames from the web socket client into directory operations and reports each outcome
 * as an ApiResult. MessageReceivedSubscribe must run before any frame is handled. Each frame is
 * parsed as a string dictionary and its operation key is matched to LdapOperations. The operation
 * then runs against a PrincipalContext built per request from the "Ldap" configuration section,
 * and that context is disposed once the request ends. Failures become HTTP-style codes: 400 for
 * bad input, 404 for no match, 409 for duplicates or existing objects, and 500 for anything else,
 * which is also reported. Every handled frame raises ActionResultReceived with the result as
 * sender.
 */
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using ValmeTra.Extentions;
using ValmeTra.Model;
using ValmeTra.Security;

namespace ValmeTra
{
    /// <summary>
    /// Serves the directory requests (frames with an operation key) received over the link.
    /// </summary>
    public class LdapService : ILdapService
    {
        private readonly IWebSocketClient webSocketClient;
        private readonly IConfiguration configuration;

        public event PropertyChangedEventHandler? ActionResultReceived;

        public LdapService(IWebSocketClient webSocketClient, IConfiguration configuration)
        {
            this.webSocketClient = webSocketClient;
            this.configuration = configuration;
        }

        /// <summary>
        /// The handler is removed before it is added, so repeated calls (such as two ServiceStart
        /// commands) leave a single handler; otherwise each frame would run its operation once per
        /// subscription.
        /// </summary>
        public void MessageReceivedSubscribe()
        {
            webSocketClient.PropertyChanged -= OnMessageReceived;
            webSocketClient.PropertyChanged += OnMessageReceived;
        }

        public void MessageReceivedUnSubscribe()
        {
            webSocketClient.PropertyChanged -= OnMessageReceived;
        }

        private void OnMessageReceived(object? sender, PropertyChangedEventArgs e)
        {
            // The client also raises PropertyChanged for State changes with itself as sender; only
            // "MessageReceived" carries the frame text as sender.
            if (e.PropertyName != "MessageReceived")
            {
                return;
            }
            Dictionary<string, string>? payload;
            try
            {
                // A frame Newtonsoft cannot read as a string dictionary is dropped here without
                // any reply.
                payload = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)sender!);
            }
            catch (JsonException)
            {
                return;
            }
            // A JSON null literal gives a null payload, and frames that HasOperation rejects also
            // get no reply from this class.
            if (payload == null || !payload.HasOperation())
            {
                return;
            }
            // The result is built before the try, so error replies still carry the command text
            // exactly as it was sent.
            var result = new ApiResult { Command = payload.GetStringValue(LdapElements._Operation) };
            try
            {
                if (!Enum.TryParse(result.Command, true, out LdapOperations operation) || !Enum.IsDefined(operation))
                {
                    throw new ArgumentException(Resource.InvalidOperation);
                }
                result.Command = operation.ToString();
                // The context lives only for this request. An unknown Ldap:ServerType makes
                // Enum.Parse throw ArgumentException, which lands in the 400 branch; an Unprotect
                // failure lands in the 500 branch.
                using var context = CreateContext();
                result.Data = Execute(operation, context, payload, out var message);
                result.Success = true;
                result.Message = message;
            }
            catch (ArgumentException ex)
            {
                Fail(result, "400", ex.Message);
            }
            catch (NoMatchingPrincipalException)
            {
                Fail(result, "404", Resource.NoResult);
            }
            catch (MultipleMatchesException)
            {
                Fail(result, "409", Resource.MultipleRecord);
            }
            catch (PrincipalExistsException ex)
            {
                Fail(result, "409", ex.Message);
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are reported; the typed directory and argument errors
                // above are answered without being reported.
                Program.ReportException(ex, result.Command ?? string.Empty);
                Fail(result, "500", ex.Message);
            }
            // Raised after every frame that reached this point, whether it succeeded or failed.
            // Worker forwards the sender to SendFileResult.
            ActionResultReceived?.Invoke(result, new PropertyChangedEventArgs(nameof(ActionResultReceived)));
        }

        /// <summary>
        /// Fail is internal so that Worker can reuse it for command replies. It leaves Command and
        /// Data untouched.
        /// </summary>
        internal static void Fail(ApiResult result, string errorCode, string message)
        {
            result.Success = false;
            result.ErrorCode = errorCode;
            result.Message = message;
        }

        /// <summary>
        /// A server type of AD maps to Domain, and every other LdapServerType maps to
        /// ApplicationDirectory. The configured password is stored protected and must have been
        /// protected with EncryptionHelper.Protector.
        /// </summary>
        private PrincipalContext CreateContext()
        {
            var ldap = configuration.GetSection("Ldap");
            var contextType = Enum.Parse<LdapServerType>(ldap["ServerType"]!) == LdapServerType.AD ? ContextType.Domain : ContextType.ApplicationDirectory;
            return new PrincipalContext(contextType, ldap["Name"], ldap["Container"], ldap["UserName"], EncryptionHelper.Protector.Unprotect(ldap["Password"]!));
        }

        /// <summary>
        /// Each branch sets the success message and returns the value that becomes result.Data:
        /// null for writes, one LdapUser for GetPerson, and a list for searches. Any exception
        /// thrown here propagates to the caller's catch blocks.
        /// </summary>
        private static object? Execute(LdapOperations operation, PrincipalContext context, IDictionary<string, string> payload, out string message)
        {
            var request = new LdapUser(payload);
            switch (operation)
            {
                case LdapOperations.AddPerson:
                    // Require reports every missing name at once, so the reply lists all absent
                    // mandatory fields together.
                    Require(payload, nameof(PayloadElements.SAMAccountName), nameof(PayloadElements.CN), LdapElements._SN.ToUpper(), nameof(PayloadElements.UserPassword));
                    // The final argument creates the account enabled.
                    using (var user = new UserPrincipal(context, request.SAMAccountName, request.UserPassword, true))
                    {
                        user.Name = request.Cn;
                        user.Surname = request.Sn;
                        // DisplayName falls back to the CN when the request gives none.
                        user.DisplayName = request.DisplayName ?? request.Cn;
                        user.UserPrincipalName = request.UserPrincipalName;
                        user.EmailAddress = request.PrimaryEmail;
                        // Save runs before SetProperty applies the remaining payload keys. If
                        // SetProperty throws, the account already exists even though the reply
                        // reports an error.
                        user.Save();
                        user.SetProperty(payload);
                    }
                    message = Resource.CreateSuccess;
                    return null;
                case LdapOperations.GetPerson:
                    Require(payload, nameof(PayloadElements.SAMAccountName));
                    // FindUser throws NoMatchingPrincipalException (404) on no match, and several
                    // matches throw MultipleMatchesException (409).
                    using (var user = FindUser(context, request.SAMAccountName!))
                    {
                        message = Resource.SearchSuccess;
                        // The returned LdapUser is built before the using block disposes the
                        // principal.
                        return ToLdapUser(user, request.AttributeList);
                    }
                case LdapOperations.SearchPerson:
                    // At least one of the five search criteria must be present; otherwise the
                    // request fails with 400.
                    if (!payload.HasCN() && !payload.HasSN() && !payload.HasPrimaryEmail() && request.SAMAccountName == null && request.DisplayName == null)
                    {
                        throw new ArgumentException(Resource.SearchAttributeMissing);
                    }
                    // Query by example: only the properties assigned below constrain the search,
                    // so unset criteria match anything.
                    var filter = new UserPrincipal(context);
                    if (request.Cn != null)
                        filter.Name = request.Cn;
                    if (request.Sn != null)
                        filter.Surname = request.Sn;
                    if (request.SAMAccountName != null)
                        filter.SamAccountName = request.SAMAccountName;
                    if (request.DisplayName != null)
                        filter.DisplayName = request.DisplayName;
                    if (request.PrimaryEmail != null)
                        filter.EmailAddress = request.PrimaryEmail;
                    message = Resource.SearchSuccess;
                    // FindUsers throws on an empty result, so a search with no hits replies 404
                    // rather than an empty list.
                    return FindUsers(filter, request.AttributeList);
                case LdapOperations.GetAllUsers:
                    message = Resource.SearchSuccess;
                    // A filter with nothing set matches every user.
                    return FindUsers(new UserPrincipal(context), request.AttributeList);
                case LdapOperations.ModifyPersonAttribute:
                    Require(payload, nameof(PayloadElements.SAMAccountName));
                    // At least one key other than the operation and sAMAccountName is required,
                    // compared ignoring case. For example, {operation, sAMAccountName} alone fails
                    // with 400.
                    if (!payload.Keys.Any(key => !key.Equals(LdapElements._Operation, StringComparison.OrdinalIgnoreCase) && !key.Equals(LdapElements._sAMAccountName, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new ArgumentException(Resource.ModifyAttributeMissing);
                    }
                    using (var user = FindUser(context, request.SAMAccountName!))
                    {
                        user.SetProperty(payload);
                    }
                    message = Resource.ModifySuccess;
                    return null;
                case LdapOperations.ModifyPersonPassword:
                    Require(payload, nameof(PayloadElements.SAMAccountName), nameof(PayloadElements.UserPassword));
                    using (var user = FindUser(context, request.SAMAccountName!))
                    {
                        // The new password is committed by the Save that follows.
                        user.SetPassword(request.UserPassword!);
                        user.Save();
                    }
                    message = Resource.SetPasswordSuccess;
                    return null;
                case LdapOperations.RemovePerson:
                    Require(payload, nameof(PayloadElements.SAMAccountName));
                    using (var user = FindUser(context, request.SAMAccountName!))
                    {
                        user.Delete();
                    }
                    message = Resource.DeleteSuccess;
                    return null;
                // Every LdapOperations value not listed above ends here and creates a security
                // group named by the CN.
                default:
                    Require(payload, nameof(PayloadElements.CN));
                    using (var group = new GroupPrincipal(context, request.Cn) { Name = request.Cn, IsSecurityGroup = true })
                    {
                        group.Save();
                    }
                    message = Resource.CreateSuccess;
                    return null;
            }
        }

        /// <summary>
        /// Throws "A, B is (are) mandatory in POST data" for the names that the request lacks or leaves empty.
        /// </summary>
        private static void Require(IDictionary<string, string> payload, params string[] names)
        {
            // A name counts as missing when its value is absent or empty. For example, with CN and
            // UserPassword both absent, the message begins "CN, UserPassword".
            var missing = names.Where(name => string.IsNullOrEmpty(payload.GetStringValue(name))).ToList();
            if (missing.Count > 0)
            {
                throw new ArgumentException(string.Join(", ", missing) + Resource.MandatoryInPost);
            }
        }

        private static UserPrincipal FindUser(PrincipalContext context, string samAccountName)
        {
            // A null lookup result becomes NoMatchingPrincipalException, which the caller maps to
            // 404.
            return UserPrincipal.FindByIdentity(context, samAccountName) ?? throw new NoMatchingPrincipalException(Resource.NoResult);
        }

        private static List<LdapUser> FindUsers(UserPrincipal filter, List<string>? attributeList)
        {
            using var searcher = new PrincipalSearcher(filter);
            using var found = searcher.FindAll();
            // OfType drops any group principals the searcher returns. ToList materialises the
            // users before the using declarations dispose the searcher and its result.
            var users = found.OfType<UserPrincipal>().Select(user => ToLdapUser(user, attributeList)).ToList();
            if (users.Count == 0)
            {
                throw new NoMatchingPrincipalException(Resource.NoResult);
            }
            return users;
        }

        private static LdapUser ToLdapUser(UserPrincipal user, List<string>? attributeList)
        {
            // The case-insensitive keys mean requested names differing only in case collapse into
            // one entry, with the later one winning. UID and primary email are always present.
            var attributes = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase)
            {
                [LdapElements._UID] = new List<string> { user.SamAccountName },
                [LdapElements._primaryEmail] = new List<string> { user.EmailAddress }
            };
            // A null attribute list leaves only the two default entries.
            foreach (var name in attributeList ?? new List<string>())
            {
                // The Guid attribute is read from Principal.Guid, and every other name goes
                // through the GetProperty extension. A requested UID or primary email name
                // overwrites its default entry.
                attributes[name] = new List<string> { name == LdapElements._Guid ? user.Guid.ToString()! : user.GetProperty(name) };
            }
            return new LdapUser(user.DistinguishedName, user.Name, user.Surname, attributes);
        }
    }
}
