/*
 * Operation codes spaced by ten. Zero, the enum default, matches no member.
 */
namespace ValmeTra
{
    public enum LdapOperations
    {
        AddPerson = 10,
        ModifyPersonPassword = 20,
        RemovePerson = 30,
        GetPerson = 40,
        SearchPerson = 50,
        ModifyPersonAttribute = 60,
        CreateSecurityGroup = 70,
        GetAllUsers = 80
    }
}
