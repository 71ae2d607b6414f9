// Stand-in for System.DirectoryServices.AccountManagement on machines without Active Directory: the
// members that the agent calls, keeping users and groups as DirectoryEntry objects in memory.
// sAMAccountName and distinguished name are unique (PrincipalExistsException); an identity that
// matches several principals throws MultipleMatchesException.
using System.Collections;
using System.Text.RegularExpressions;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    public class PrincipalContext : IDisposable
    {
        /// <summary>
        /// The name, user name and password are ignored and nothing is contacted here, whereas the
        /// real PrincipalContext connects to the named server when it is constructed.
        /// </summary>
        public PrincipalContext(ContextType contextType, string? name, string? container, string? userName, string? password)
        {
            Container = container;
        }

        public string? Container { get; }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        private readonly DirectoryEntry entry = new DirectoryEntry();

        protected Principal(PrincipalContext context, string objectClass)
        {
            Context = context;
            Set("objectClass", objectClass);
        }

        protected Principal(PrincipalContext context, DirectoryEntry stored)
        {
            Context = context;
            entry.Stored = stored;
            stored.Properties.CopyTo(entry.Properties);
        }

        public PrincipalContext Context { get; }
        public string? Name { get => Get("cn"); set => Set("cn", value); }
        public string? DisplayName { get => Get("displayName"); set => Set("displayName", value); }
        public string? SamAccountName { get => Get("sAMAccountName"); set => Set("sAMAccountName", value); }
        public string? UserPrincipalName { get => Get("userPrincipalName"); set => Set("userPrincipalName", value); }
        public string? DistinguishedName => Get("distinguishedName");
        public Guid? Guid => entry.Properties["objectGUID"].Value as Guid?;

        public object GetUnderlyingObject()
        {
            return entry.Stored != null ? entry : throw new InvalidOperationException("The principal has not been persisted.");
        }

        /// <summary>
        /// Saved principals live only in a process-wide in-memory list shared by all contexts,
        /// whereas the real Save writes to the directory server.
        /// </summary>
        public void Save()
        {
            lock (DirectoryEntry.Entries)
            {
                if (entry.Stored == null)
                {
                    Set("distinguishedName", string.IsNullOrEmpty(Context.Container) ? $"CN={Name}" : $"CN={Name},{Context.Container}");
                    if (DirectoryEntry.Entries.Any(stored => Same(stored, "sAMAccountName") || Same(stored, "distinguishedName")))
                    {
                        throw new PrincipalExistsException("The object already exists.");
                    }
                    Set("objectGUID", System.Guid.NewGuid());
                    entry.Stored = new DirectoryEntry();
                    DirectoryEntry.Entries.Add(entry.Stored);
                }
                entry.CommitChanges();
            }
        }

        public void Delete()
        {
            lock (DirectoryEntry.Entries)
            {
                if (entry.Stored == null || !DirectoryEntry.Entries.Remove(entry.Stored))
                {
                    throw new InvalidOperationException("The principal has not been persisted.");
                }
                entry.Stored = null;
            }
        }

        public void Dispose()
        {
        }

        protected string? Get(string name)
        {
            return entry.Properties[name].Value?.ToString();
        }

        protected void Set(string name, object? value)
        {
            entry.Properties[name].Value = value;
        }

        private bool Same(DirectoryEntry stored, string name)
        {
            return Get(name) is string value && string.Equals(stored.Properties[name].Value?.ToString(), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Query by example: every property set on this principal must match, '*' standing for any text.
        /// </summary>
        internal bool Matches(DirectoryEntry stored)
        {
            return entry.Properties.All.All(pair => Regex.IsMatch(stored.Properties[pair.Key].Value?.ToString() ?? string.Empty,
                "^" + Regex.Escape(pair.Value[0].ToString()!).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }
    }

    public class UserPrincipal : Principal
    {
        private static readonly string[] IdentityProperties = { "sAMAccountName", "cn", "userPrincipalName", "distinguishedName", "objectGUID" };

        public UserPrincipal(PrincipalContext context) : base(context, "user")
        {
        }

        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) : this(context)
        {
            SamAccountName = samAccountName;
            SetPassword(password);
            Set("userAccountControl", enabled ? 512 : 514);
        }

        internal UserPrincipal(PrincipalContext context, DirectoryEntry stored) : base(context, stored)
        {
        }

        public string? Surname { get => Get("sn"); set => Set("sn", value); }
        public string? EmailAddress { get => Get("mail"); set => Set("mail", value); }

        /// <summary>
        /// Only pwdLastSet is stamped here: no password is stored or checked against policy. The
        /// real SetPassword sets the account password and throws PasswordException when the policy
        /// rejects it.
        /// </summary>
        public void SetPassword(string newPassword)
        {
            Set("pwdLastSet", DateTime.UtcNow.ToFileTimeUtc());
        }

        /// <summary>
        /// Only the five listed properties are compared here, whereas the real FindByIdentity also
        /// matches a security identifier.
        /// </summary>
        public static UserPrincipal? FindByIdentity(PrincipalContext context, string identityValue)
        {
            var found = DirectoryEntry.Find(stored => (string?)stored.Properties["objectClass"].Value == "user"
                && IdentityProperties.Any(name => string.Equals(stored.Properties[name].Value?.ToString(), identityValue, StringComparison.OrdinalIgnoreCase)));
            if (found.Count > 1)
            {
                throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            }
            return found.Count == 0 ? null : new UserPrincipal(context, found[0]);
        }
    }

    public class GroupPrincipal : Principal
    {
        private const int SecurityEnabled = unchecked((int)0x80000000);
        private const int GlobalScope = 2;

        public GroupPrincipal(PrincipalContext context, string samAccountName) : base(context, "group")
        {
            SamAccountName = samAccountName;
        }

        internal GroupPrincipal(PrincipalContext context, DirectoryEntry stored) : base(context, stored)
        {
        }

        public bool? IsSecurityGroup
        {
            get => Get("groupType") is string groupType ? (int.Parse(groupType) & SecurityEnabled) != 0 : null;
            set => Set("groupType", value == true ? SecurityEnabled | GlobalScope : GlobalScope);
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            this.queryFilter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(DirectoryEntry.Find(queryFilter.Matches)
                .Select(stored => (string?)stored.Properties["objectClass"].Value == "group"
                    ? (Principal)new GroupPrincipal(queryFilter.Context, stored)
                    : new UserPrincipal(queryFilter.Context, stored))
                .ToList());
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException(string message) : base(message)
        {
        }
    }

    public class PrincipalExistsException : PrincipalException
    {
        public PrincipalExistsException(string message) : base(message)
        {
        }
    }

    public class MultipleMatchesException : PrincipalException
    {
        public MultipleMatchesException(string message) : base(message)
        {
        }
    }

    public class NoMatchingPrincipalException : PrincipalException
    {
        public NoMatchingPrincipalException(string message) : base(message)
        {
        }
    }
}
