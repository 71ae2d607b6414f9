/*
 * Manages the client certificate in the current user's personal store. InstallClientCertificate
 * imports the PKCS#12 file named in the ClientCertificate section, using a password that is stored
 * protected and unprotected with the shared protector. GetStoreInfo returns a read-only snapshot
 * of every certificate in the same store. Both methods go through OpenStore, so they always
 * address the same store.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Security.Cryptography.X509Certificates;

namespace ValmeTra.Security
{
    /// <summary>
    /// The client certificate lives in the current user's personal (My) store.
    /// </summary>
    public static class CertificateHelper
    {
        /// <summary>
        /// The caller owns the returned store and must dispose it.
        /// </summary>
        private static X509Store OpenStore(OpenFlags flags)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(flags);
            return store;
        }

        /// <summary>
        /// Imports ClientCertificate:File, a .pfx beside the agent, when it is there.
        /// </summary>
        public static void InstallClientCertificate()
        {
            var settings = Bootstrapper.Configuration.GetSection("ClientCertificate");
            // A missing File key combines to the base directory itself. That is a directory, so
            // File.Exists returns false and the import is silently skipped.
            var file = Path.Combine(AppContext.BaseDirectory, settings["File"] ?? string.Empty);
            if (!File.Exists(file))
            {
                return;
            }
            // The password is read only once the file exists, and it must have been protected with
            // EncryptionHelper.Protector or Unprotect throws.
            var password = EncryptionHelper.Protector.Unprotect(settings["Password"]!);
            // PersistKeySet keeps the private key in the key store after this certificate object
            // is disposed. Exportable allows the key to be exported later.
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(file, password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            using var store = OpenStore(OpenFlags.ReadWrite);
            store.Add(certificate);
            Program.logger.Info($"Client certificate {certificate.Subject} ({certificate.Thumbprint}) installed");
        }

        public static X509StoreModel GetStoreInfo()
        {
            // The store is opened read-only, and ToList below builds every model before the store
            // is disposed.
            using var store = OpenStore(OpenFlags.ReadOnly);
            return new X509StoreModel
            {
                Name = store.Name!,
                Location = store.Location.ToString(),
                StoreHandle = store.StoreHandle,
                Certificates = store.Certificates.Select(certificate => new X509CertificateModel
                {
                    Thumbprint = certificate.Thumbprint,
                    Subject = certificate.Subject,
                    SubjectName = certificate.SubjectName.Name,
                    SerialNumberBig = certificate.SerialNumber,
                    Archived = certificate.Archived,
                    FriendlyName = certificate.FriendlyName,
                    EffectiveDateString = certificate.GetEffectiveDateString(),
                    ExpirationDateString = certificate.GetExpirationDateString(),
                    Format = certificate.GetFormat(),
                    Issuer = certificate.Issuer,
                    KeyAlgorithm = certificate.GetKeyAlgorithm(),
                    SerialNumberLittle = Convert.ToHexString(certificate.GetSerialNumber()),
                    Handle = certificate.Handle,
                    HasPrivateKey = certificate.HasPrivateKey,
                    IssuerName = certificate.IssuerName.Name,
                    NotAfter = certificate.NotAfter,
                    NotBefore = certificate.NotBefore,
                    SignatureAlgorithmName = certificate.SignatureAlgorithm.FriendlyName!,
                    Verify = certificate.Verify(),
                    Extensions = string.Join(", ", certificate.Extensions.Select(extension => extension.Oid?.FriendlyName ?? extension.Oid?.Value)),
                    ContentType = X509Certificate2.GetCertContentType(certificate.RawData).ToString(),
                    SimpleName = certificate.GetNameInfo(X509NameType.SimpleName, false),
                    PublicKey = Convert.ToHexString(certificate.GetPublicKey()),
                    RawDataLength = certificate.RawData.Length
                }).ToList()
            };
        }
    }
}
