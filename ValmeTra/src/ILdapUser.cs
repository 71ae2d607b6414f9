/*
 * Declares an interface with no members, so implementing it requires nothing.
 */
namespace ValmeTra
{
    public interface ILdapUser
    {
    }
}
