/*
 * Holds a directory user and the details of certificate stores and certificates. LdapUser is
 * filled by one of four constructors: from a DN, from a uid plus base DN, from a DN with CN, SN
 * and multi-valued attributes, or from a flat string dictionary. Known keys are matched to typed
 * properties without regard to case. Any other key lands in OtherAttributes, which is serialized
 * last as "Attributes" and is left out only when it is null. GetAttribute reads back from that
 * dictionary. X509StoreModel and X509CertificateModel are plain data holders with no logic.
 */
using Newtonsoft.Json;

namespace ValmeTra
{
    /// <summary>
    /// Directory user; the JSON names and order put UID, CN, SN and PrimaryEmail first and
    /// Attributes last.
    /// </summary>
    public class LdapUser : ILdapUser
    {
        [JsonProperty("UID", Order = 1)]
        public string Uid { get; set; }

        [JsonProperty("CN", Order = 2)]
        public string Cn { get; set; }

        [JsonProperty("SN", Order = 3)]
        public string Sn { get; set; }

        [JsonProperty("PrimaryEmail", Order = 4)]
        public string PrimaryEmail { get; set; }

        /// <summary>
        /// Both underscore fields are kept out of JSON. _dn is set by the DN-based constructors,
        /// and _ObjectClass only by the dictionary constructor from an objectClass key.
        /// </summary>
        [JsonIgnore]
        public string _ObjectClass { get; set; }
        [JsonIgnore]
        public string _dn { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so it is serialized under its own property name. Only the
        /// dictionary constructor fills it.
        /// </summary>
        public List<string>? AttributeList { get; set; }


        /// <summary>
        /// Attributes are optional attribute of a user/resource
        /// </summary>
        [JsonProperty("Attributes", DefaultValueHandling = DefaultValueHandling.Ignore, Order = 99)]
        public Dictionary<string, List<string>>? OtherAttributes { get; set; } = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);


        /// <summary>
        /// Operation and Ou are set only by the dictionary constructor. SetProperty sends an "ou"
        /// attribute to OtherAttributes instead.
        /// </summary>
        public string Operation { get; set; }
        public string Ou { get; set; }

        /// <summary>
        /// Filled only from a userPassword key in the dictionary constructor.
        /// </summary>
        public string? UserPassword { get; set; }

        /// <summary>
        /// These two are not JsonIgnore'd, unlike _dn, so they appear in serialized output under
        /// their property names.
        /// </summary>
        public string? _ResourceId { get; set; }
        public string? _ResourceURI { get; set; }
        public string? SAMAccountName { get; set; }
        public string? DisplayName { get; set; }
        public string? UserPrincipalName { get; set; }

        /// <summary>
        /// An empty DN leaves both Uid and _dn null.
        /// </summary>
        public LdapUser(string userDn)
        {
            if (string.IsNullOrEmpty(userDn) == false)
            {
                // Cn and Sn stay null here. The uid comes from whatever StringHelper extracts for
                // the "uid" component of the DN.
                this.Uid = StringHelper.ExtractAttributeFromDN(userDn, "uid");
                this._dn = userDn;
            }
        }

        public LdapUser(string uid, string baseDN)
        {
            this.Uid = uid;
            if (string.IsNullOrEmpty(this.Uid))
            {
                throw new ArgumentException("uid is mandatory for _dn");
            }
            // _dn is always null at this point, so the DN is always built from the uid and base
            // DN.
            if (string.IsNullOrEmpty(this._dn) && !string.IsNullOrEmpty(this.Uid))
            {//no specific OU is recognized in POST Data
                // The base DN is appended as given, with no check. For example, uid "jdoe" and
                // base "ou=people,dc=example" give "uid=jdoe,ou=people,dc=example".
                _dn = "uid=" + Uid + "," + baseDN;
            }
        }

        /// <summary>
        /// Requires CN and SN; the base constructor has already set Uid and _dn from the DN.
        /// </summary>
        public LdapUser(string userDn, string userCn, string userSn, Dictionary<string, List<string>>? allAttributes)
            : this(userDn)
        {
            // Either value being empty throws, even when the DN itself was accepted by the chained
            // constructor.
            if (!string.IsNullOrEmpty(userSn) && !string.IsNullOrEmpty(userCn))
            {
                this.Cn = userCn;
                this.Sn = userSn;
                // Reassigns the same DN that the chained constructor already stored.
                this._dn = userDn;

                // Runs after Cn and Sn are assigned, so a "cn" or "sn" entry in the attributes
                // wins over the userCn and userSn arguments.
                if (allAttributes != null && allAttributes.Count > 0)
                {
                    // Can overwrite Uid, Cn and Sn with the first value of matching attributes.
                    SetProperty(allAttributes);
                }
            }
            else
            {
                throw new ArgumentException("CN and SN cannot be null or empty");
            }
        }

        /// <summary>
        /// Matches known keys without regard to case; any other key goes to OtherAttributes as a
        /// one-item list, and a later key differing only in case replaces an earlier one.
        /// </summary>
        public LdapUser(IDictionary<string, string> data)
        {
            // Both sides are upper-cased before comparing, so "UID", "Uid" and "uid" all set Uid.
            // When several case variants of one key are present, the one enumerated last wins.
            foreach (var key in data.Keys)
            {
                if (key.ToUpper() == "uid".ToUpper())
                {
                    this.Uid = data[key];
                }
                else if (key.ToUpper() == "cn".ToUpper())
                {
                    this.Cn = data[key];
                }
                else if (key.ToUpper() == "ou".ToUpper())
                {
                    this.Ou = data[key];
                }
                else if (key.ToUpper() == "sn".ToUpper())
                {
                    this.Sn = data[key];
                }
                else if (key.ToUpper() == "primaryEmail".ToUpper())
                {
                    this.PrimaryEmail = data[key];
                }
                else if (key.ToUpper() == "operation".ToUpper())
                {
                    this.Operation = data[key];
                }
                else if (key.ToUpper() == "objectClass".ToUpper())
                {
                    this._ObjectClass = data[key];
                }
                else if (key.ToUpper() == "userPassword".ToUpper())
                {
                    this.UserPassword = data[key];
                }
                else if (key.ToUpper() == "resourceID".ToUpper())
                {
                    this._ResourceId = data[key];
                }
                else if (key.ToUpper() == "resourceURI".ToUpper())
                {
                    this._ResourceURI = data[key];
                }
                else if (key.ToUpper() == "sAMAccountName".ToUpper())
                {
                    this.SAMAccountName = data[key];
                }
                else if (key.ToUpper() == "displayName".ToUpper())
                {
                    this.DisplayName = data[key];
                }
                else if (key.ToUpper() == "userPrincipalName".ToUpper())
                {
                    this.UserPrincipalName = data[key];
                }
                else if (key.ToUpper() == "AttributeList".ToUpper())
                {
                    // Splits on commas without trimming.
                    this.AttributeList = new List<string>(data[key].Split(','));
                }
                else if (this.OtherAttributes!.ContainsKey(key))
                {
                    this.OtherAttributes[key] = new List<string> { data[key] };
                }
                else
                {
                    // Dictionary.Add throws on a duplicate key; the ContainsKey branch above stops
                    // that from happening for keys already present.
                    this.OtherAttributes.Add(key, new List<string> { data[key] });
                }
            }
        }

        /// <summary>
        /// Only uid, cn, sn and primaryEmail map to typed properties here. Every other key,
        /// including ou and objectClass, goes to OtherAttributes.
        /// </summary>
        private void SetProperty(Dictionary<string, List<string>> attributes)
        {
            foreach (var key in attributes.Keys)
            {
                if (key.ToUpper() == "uid".ToUpper())
                {
                    // An empty list yields null.
                    this.Uid = attributes[key].FirstOrDefault();
                }
                else if (key.ToUpper() == "cn".ToUpper())
                {
                    this.Cn = attributes[key].FirstOrDefault();
                }
                else if (key.ToUpper() == "sn".ToUpper())
                {
                    this.Sn = attributes[key].FirstOrDefault();
                }
                else if (key.ToUpper() == "primaryEmail".ToUpper())
                {
                    this.PrimaryEmail = attributes[key].FirstOrDefault();
                }
                else
                {
                    if (this.OtherAttributes!.ContainsKey(key))
                    {
                        // Stores the caller's list instance itself rather than a copy, so later
                        // changes to that list show through on this user.
                        this.OtherAttributes[key] = attributes[key];
                    }
                    else
                    {
                        this.OtherAttributes.Add(key, attributes[key]);
                    }
                }
            }
        }
        /// <summary>
        /// Returns an empty list, never null, when the attribute is absent.
        /// </summary>
        public List<string>? GetAttribute(string attributeName)
        {
            // The lookup ignores case because of the dictionary's comparer. The "?? false" also
            // covers OtherAttributes having been set to null through its public setter.
            if (this.OtherAttributes?.ContainsKey(attributeName) ?? false)
            {
                // Returns the stored list itself, so adding to it changes the user's attributes.
                return this.OtherAttributes[attributeName];
            }
            return new List<string>();
        }
    }

    /// <summary>
    /// Plain holder for a certificate store's name, location, raw handle and its certificates as
    /// flat models.
    /// </summary>
    public class X509StoreModel
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public IntPtr StoreHandle { get; set; }
        public List<X509CertificateModel> Certificates { get; set; }
    }

    /// <summary>
    /// Flat copy of certificate fields for output; setters are internal so only this assembly fills
    /// them.
    /// </summary>
    public class X509CertificateModel
    {
        public string Thumbprint { get; internal set; }

        public string Subject { get; internal set; }

        public string SubjectName { get; internal set; }

        public string SerialNumberBig { get; internal set; }

        public bool Archived { get; internal set; }

        public string FriendlyName { get; internal set; }

        public string EffectiveDateString { get; internal set; }

        public string ExpirationDateString { get; internal set; }

        public string Format { get; internal set; }

        public string Issuer { get; internal set; }

        public string KeyAlgorithm { get; internal set; }

        public string SerialNumberLittle { get; internal set; }

        public IntPtr Handle { get; internal set; }

        public bool HasPrivateKey { get; internal set; }

        public string IssuerName { get; internal set; }

        public DateTime NotAfter { get; internal set; }

        public DateTime NotBefore { get; internal set; }

        public string SignatureAlgorithmName { get; internal set; }

        public bool Verify { get; internal set; }

        public string Extensions { get; internal set; }

        public string ContentType { get; internal set; }

        public string SimpleName { get; internal set; }

        public string PublicKey { get; internal set; }

        public int RawDataLength { get; internal set; }
    }
}
