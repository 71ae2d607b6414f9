/*
 * Central constants for the service: user-facing result and validation messages, a socket close
 * timeout and an application identifier. It also names the settings and logging files that
 * Bootstrapper and Program open relative to the base folder.
 */
namespace ValmeTra
{
    internal static class Resource
    {
        #region Message Definition
        /// <summary>
        /// 10000 ms, that is ten seconds.
        /// </summary>
        public const int CLOSE_SOCKET_TIMEOUT_MS = 10000;
        public static string appGuid = "00000000-0000-0000-0000-000000000000";

        public static readonly string NoResult = "Search Operation with NO RESULTS";
        public static readonly string SearchSuccess = "Search Operation Success";
        public static readonly string ModifySuccess = "Modify User Attribute Operation Success";
        public static readonly string ChangePasswordSuccess = "Change Password Operation Success";
        public static readonly string SetPasswordSuccess = "Set Password Operation Success";
        public static readonly string CreateSuccess = "Create Operation Success";
        public static readonly string DeleteSuccess = "Delete Operation Success";
        public static readonly string MarkDeleteSuccess = "Mark As Delete Operation Success";
        public static readonly string PostDataNotFound = "POST Data not found";
        /// <summary>
        /// Begins with a space so it reads correctly after a name: "uid" plus MandatoryInPost gives
        /// "uid is (are) mandatory in POST data".
        /// </summary>
        public static readonly string MandatoryInPost = " is (are) mandatory in POST data";
        public static readonly string Mandatory = "is mandatory";
        public static readonly string InvalidOperation = "Operation is invalid";
        public static readonly string InvalidAppId = "Invalid AppId";
        public static readonly string MultipleRecord = "Multiple record found";
        public static readonly string SearchAttributeMissing = "Search attribute is missing";
        public static readonly string ModifyAttributeMissing = "Modify attribute is missing";
        /// <summary>
        /// Also begins with a space, to follow directly after the name it is joined to.
        /// </summary>
        public static readonly string NotMemberOf = " not memmber of control group";
        public static readonly string OrOtherAttribute = "or other attribute ";

        /// <summary>
        /// Generated at startup from the initial file and then loaded as configuration.
        /// </summary>
        internal static readonly string ProdAppSettingsFile = "appsettings.Production.json";
        /// <summary>
        /// Holds plaintext values and the EncryptedParameters list that selects which of them get
        /// protected.
        /// </summary>
        internal static readonly string InitAppSettingsFile = "appsettings.Initial.json";
        internal static readonly string NLogConfigFile = "nlog.config";
        #endregion
    }
}
