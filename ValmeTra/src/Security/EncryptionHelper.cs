/*
 * Holds one shared data protector, keyed by Resource.appGuid, that unprotects configured
 * passwords.
 */
using Microsoft.AspNetCore.DataProtection;

namespace ValmeTra.Security
{
    public static class EncryptionHelper
    {
        public static readonly IDataProtector Protector = DataProtectionProvider.Create(Resource.appGuid).CreateProtector(Resource.appGuid);
    }
}
