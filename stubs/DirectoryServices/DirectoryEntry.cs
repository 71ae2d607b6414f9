// Stand-in for System.DirectoryServices on machines without Active Directory: the members that the
// agent calls, over entries kept in this process's memory. A DirectoryEntry that a principal hands
// out is a working copy; CommitChanges writes it into the directory.
namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal static readonly List<DirectoryEntry> Entries = new List<DirectoryEntry>();

        internal DirectoryEntry? Stored { get; set; }

        public PropertyCollection Properties { get; } = new PropertyCollection();

        internal static List<DirectoryEntry> Find(Func<DirectoryEntry, bool> predicate)
        {
            lock (Entries)
            {
                return Entries.Where(predicate).ToList();
            }
        }

        public void CommitChanges()
        {
            lock (Entries)
            {
                if (Stored == null || !Entries.Contains(Stored))
                {
                    throw new InvalidOperationException("The entry is not in the directory.");
                }
                Properties.CopyTo(Stored.Properties);
            }
        }

        /// <summary>
        /// Close and Dispose do nothing in this stub, whereas the library's DirectoryEntry releases
        /// its binding to the directory and its cached properties.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] => values.TryGetValue(propertyName, out var value) ? value : values[propertyName] = new PropertyValueCollection();

        internal IEnumerable<KeyValuePair<string, PropertyValueCollection>> All => values.Where(pair => pair.Value.Count > 0);

        public bool Contains(string propertyName)
        {
            return values.TryGetValue(propertyName, out var value) && value.Count > 0;
        }

        internal void CopyTo(PropertyCollection target)
        {
            target.values.Clear();
            foreach (var pair in All)
            {
                target[pair.Key].AddRange(pair.Value);
            }
        }
    }

    public class PropertyValueCollection : List<object>
    {
        public object? Value
        {
            get => Count switch { 0 => null, 1 => this[0], _ => ToArray() };
            set
            {
                Clear();
                if (value != null)
                {
                    Add(value);
                }
            }
        }
    }
}
