/*
 * Prepares the application's configuration at startup and then installs a client certificate.
 * InitializeApp resolves the base folder and lets ProcessAppsettings rebuild the production
 * settings file from the initial one, with selected values protected through
 * EncryptionHelper.Protector. It then loads that production file into the static Configuration, so
 * these steps must run in this order. GetRandomCode is a separate helper that returns a
 * non-negative random integer.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Security.Cryptography;
using ValmeTra.Security;

namespace ValmeTra
{
    public class Bootstrapper
    {
        /// <summary>
        /// Set by InitializeApp and null until that method has run.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        public static void InitializeApp(string? currentPath = null)
        {
            if (currentPath == null)
            {
                // With no path passed, the folder of the executing assembly is used. When Location
                // is empty, as it is in single-file publishing, AppContext.BaseDirectory is used
                // instead.
                currentPath = string.IsNullOrWhiteSpace(Assembly.GetExecutingAssembly().Location) ? AppContext.BaseDirectory : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            Console.WriteLine("BASE1=" + currentPath);

            // Must run before the builder below, which reads the production file this call writes.
            ProcessAppsettings(currentPath!);
            Console.WriteLine("BASE2=" + currentPath);

            var builder = new ConfigurationBuilder()
               .SetBasePath(currentPath!)
               .AddJsonFile(Resource.ProdAppSettingsFile, false);
            Configuration = builder.Build();

            CertificateHelper.InstallClientCertificate();
        }

        public static int GetRandomCode()
        {
            byte[] numArray = new byte[10];
            using (RandomNumberGenerator instance = RandomNumberGenerator.Create())
            {
                instance.GetBytes(numArray);
            }
            // Only the first four bytes are read, and masking with int.MaxValue clears the sign
            // bit, so the result lies in 0..2147483647. For example, bytes FF FF FF FF read as -1
            // and become 2147483647.
            return BitConverter.ToInt32(numArray, 0) & int.MaxValue;
        }

        /// <summary>
        /// Create the update folder and write the production appsettings file from the initial one,
        /// encrypting the values listed in its EncryptedParameters.
        /// </summary>
        /// <param name="currentPath">Absolute String Path</param>
        private static void ProcessAppsettings(string currentPath)
        {
            //Check update folder
            if (Directory.Exists(Path.Combine(currentPath, "Update")) == false)
            {
                Directory.CreateDirectory(Path.Combine(currentPath, "Update"));
            }

            //Check Appsetting Initial
            if (File.Exists(Path.Combine(currentPath, Resource.InitAppSettingsFile)))
            {
                var defaultConfigs = JObject.Parse(File.ReadAllText(Path.Combine(currentPath, Resource.InitAppSettingsFile)));
                // EncryptedParameters is a comma-separated list of colon-separated paths, such as
                // "Ldap:Password". Empty entries between commas are dropped.
                var encryptParams = defaultConfigs["EncryptedParameters"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var param in encryptParams)
                {
                    string? valueText;
                    var segments = param.Split(':', StringSplitOptions.RemoveEmptyEntries);

                    // The segment count selects how deep to index into the JSON. A path with more
                    // than four segments leaves its value untouched.
                    switch (segments.Length)
                    {
                        case 0:
                        case 1: //Parent
                            // With one segment, the whole entry is used as a top-level key. A
                            // missing key or a JSON null leaves nothing to protect.
                            valueText = defaultConfigs[param]?.ToObject<string>();
                            if (valueText != null)
                                defaultConfigs[param] = EncryptionHelper.Protector.Protect(valueText);
                            break;
                        case 2://Node (child -> parent) 
                            // For example, "Ldap:Password" reads
                            // defaultConfigs["Ldap"]["Password"] and replaces it with its
                            // protected text.
                            valueText = defaultConfigs[segments[0]][segments[1]]?.ToObject<string>();
                            if (valueText != null)
                                defaultConfigs[segments[0]][segments[1]] = EncryptionHelper.Protector.Protect(valueText);
                            break;
                        case 3://Node grandchild
                            valueText = defaultConfigs[segments[0]][segments[1]][segments[2]]?.ToObject<string>();
                            if (valueText != null)
                                defaultConfigs[segments[0]][segments[1]][segments[2]] = EncryptionHelper.Protector.Protect(valueText);
                            break;
                        case 4://Node greatgrandchild...
                            valueText = defaultConfigs[segments[0]][segments[1]][segments[2]][segments[3]]?.ToObject<string>();
                            if (valueText != null)
                                defaultConfigs[segments[0]][segments[1]][segments[2]][segments[3]] = EncryptionHelper.Protector.Protect(valueText);
                            break;
                        default:
                            continue;
                    }
                }
                // The file is written from the plaintext initial file on every start, so values
                // are protected afresh each time rather than protected twice.
                File.WriteAllText(Path.Combine(currentPath, Resource.ProdAppSettingsFile), defaultConfigs.ToString());
            }
        }
    }
}
