/*
 * Shared string constants naming payload keys, object classes and directory attributes. The values
 * are what lookups use, and several member names differ from their values.
 */
namespace ValmeTra
{
    public static class LdapElements
    {
        /// <summary>
        /// "operation" is lowercase while PayloadElements has Operation, so any matching between
        /// them has to ignore case, as SetProperty does.
        /// </summary>
        public const string _Operation = "operation";
        public const string _attribute = "Attribute";
        public const string _attributeList = "AttributeList";

        public const string _objectClass = "objectClass";
        public const string _structuralObjectClass = "structuralObjectClass";
        public const string _LantarioPerson = "lantarioPerson";
        public const string _LantarioCard = "lantarioCard";
        public const string _LantarioApp = "lantarioApp";
        public const string _LantarioResource = "lantarioResource";

        public const string _unlinkResource = "unlinkResource";
        public const string _includingBlocked = "includingBlocked";

        /// <summary>
        /// "DistinguishedName" and "dn" are different strings and do not match each other in exact
        /// comparisons.
        /// </summary>
        public const string _distinguishedName = "DistinguishedName";
        public const string _DN = "dn";
        public const string _UID = "uid";
        public const string _CN = "cn";
        public const string _SN = "sn";
        public const string _Title = "title";
        public const string _PostalAddress = "postalAddress";
        public const string _Postal_code = "postalCode";
        public const string _Country = "country";
        public const string _primaryEmail = "primaryEmail";

        public const string _MemberOf = "memberOf";
        public const string _objectStatus = "objectStatus";
        public const string _OU = "ou";
        /// <summary>
        /// This holds the same value as _structuralObjectClass, so both constants name one
        /// attribute.
        /// </summary>
        public const string _StructuralObjectClass = "structuralObjectClass";
        /// <summary>
        /// _email and _mail are distinct attribute names.
        /// </summary>
        public const string _email = "email";
        public const string _mail = "mail";
        public const string _mobile = "mobile";
        public const string _telephoneNumber = "telephoneNumber";
        public const string _homePhone = "homePhone";
        public const string _linkedCard = "linkedCard";
        public const string _givenName = "givenName";
        public const string _displayName = "displayName";
        public const string _UserPrincipalName = "userPrincipalName";
        /// <summary>
        /// In Active Directory, lastLogon and pwdLastSet are large integers. Read through
        /// GetProperty, they come back as a number string.
        /// </summary>
        public const string _LastLogon = "lastLogon";

        public const string _linkUID = "linkUID";
        public const string _linkedResource = "linkedResource";

        public const string _LantarioCardID = "lantarioCardID";
        /// <summary>
        /// The value is "appID", shorter than the member name.
        /// </summary>
        public const string _LantarioAppID = "appID";

        public const string _resourceID = "resourceID";
        public const string _resourceURI = "resourceURI";
        public const string _linkCardID = "linkCardID";
        public const string _resourceCredential = "resourceCredential";
        public const string _validateCredential = "validateCredential";
        public const string _resetCredential = "resetCredential";

        public const string _UserPassword = "userPassword";

        public const string _ClaimRole = "ClaimRole";
        public const string _ClaimAPI = "ClaimAPI";

        public const string _sAMAccountName = "sAMAccountName";

        public const string _pwdLastSet = "pwdLastSet";

        /// <summary>
        /// These values start with capitals, unlike most here, so case-sensitive comparisons will
        /// not match lowercase forms.
        /// </summary>
        public const string _Guid = "Guid";
        public const string _Name = "Name";
        public const string _Surname = "Surname";
    }
}
