/*
 * Payload field names. SetProperty never creates a directory attribute whose key matches one of
 * them.
 */
namespace ValmeTra
{
    public enum PayloadElements
    {
        Customer_Id = 10,
        Operation = 20,
        SAMAccountName = 30,
        CN = 40,
        UserPassword = 50,
        AttributeList = 60,
        UserPrincipalName = 70,
        Client_Id = 80,
        Result = 90
    }
}
