/*
 * Pulls one attribute value out of a distinguished name, or the local part out of an address.
 */
namespace ValmeTra
{
    public static class StringHelper
    {
        public static string ExtractAttributeFromDN(string dn, string attb)
        {
            if (dn.Contains(','))//uid=k,ou=Personal,ou=users
            {
                var tokens = dn.Split(',');
                foreach (var item in tokens)
                {
                    var values = item.Split('=');
                    // Matching ignores case and the first hit wins: for
                    // "uid=k,ou=Personal,ou=users" and "OU" the result is "Personal".
                    if (values[0].Trim().ToUpper() == attb.ToUpper())
                    {
                        return values[1].Trim();
                    }
                }

            }
            else if (dn.Contains('@'))//       k@domain
            {
                return dn.Split('@')[0].Trim();
            }
            // Also reached when a comma-separated name has no matching attribute, so the input
            // comes back unchanged.
            return dn;
        }
    }

}
