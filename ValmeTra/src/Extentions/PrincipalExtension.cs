/*
 * Extension methods that read and write attributes on the directory entry behind a UserPrincipal.
 * Reads return strings, with COM large integers turned into a decimal number. Writes go through
 * one commit.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace ValmeTra.Extentions
{
    public static class PrincipalExtension
    {
        public static string GetProperty(this UserPrincipal principal, string property)
        {
            DirectoryEntry de = principal.GetUnderlyingObject() as DirectoryEntry;
            if (de.Properties.Contains(property))
            {
                // A COM value here is treated as a large integer. Its HighPart and LowPart are
                // read by late binding and joined into one 64-bit value.
                if (de.Properties[property].Value.GetType().FullName == "System.__ComObject")
                {
                    object addsLargeInteger = de.Properties[property].Value;
                    long highPart = (int)addsLargeInteger.GetType().InvokeMember("HighPart",
                                                                                  System.Reflection.BindingFlags.GetProperty,
                                                                                  null,
                                                                                  addsLargeInteger,
                                                                                  null);
                    long lowPart = (int)addsLargeInteger.GetType().InvokeMember("LowPart",
                                                                                 System.Reflection.BindingFlags.GetProperty,
                                                                                 null,
                                                                                 addsLargeInteger,
                                                                                 null);
                    // LowPart goes through uint so a negative low word counts as unsigned. For
                    // example, HighPart 1 and LowPart -1 give 4294967295 + 4294967296 =
                    // 8589934591.
                    long longValue = (uint)lowPart + (highPart << 32);
                    // Values outside DateTime's tick range, including every negative value, yield
                    // an empty string. Otherwise the raw number is returned, not a date.
                    if (DateTime.MaxValue.Ticks < longValue || DateTime.MinValue.Ticks > longValue)
                    {
                        return string.Empty;
                    }
                    return longValue.ToString();
                }

                return de.Properties[property].Value.ToString();
            }
            return string.Empty;
        }


        public static void SetProperty(this UserPrincipal principal, IDictionary<string, string> attributes)
        {
            // Keys matching a PayloadElements name, ignoring case, are never created as new
            // attributes. They are written only if the entry already has them.
            string[] entryAttributes = Enum.GetNames(typeof(PayloadElements));
            DirectoryEntry de = principal.GetUnderlyingObject() as DirectoryEntry;

            foreach (var attribute in attributes)
                if (de.Properties.Contains(attribute.Key))
                    de.Properties[attribute.Key].Value = attribute.Value;
                else if (!entryAttributes.Contains(attribute.Key, StringComparer.CurrentCultureIgnoreCase))
                    de.Properties[attribute.Key].Add(attribute.Value);

            // Nothing reaches the directory before CommitChanges, and Close runs after it.
            de.CommitChanges();
            de.Close();
        }
    }
}
