/*
 * Directory server kinds, numbered implicitly from AD = 0.
 */
namespace ValmeTra
{
    public enum LdapServerType
    {
        AD,
        JumpCloud,
        OpenLDAP,
        ApacheDirectoryServer,
        DirectoryServer389,
        JumpCloudTest,
        AWS
    }
}
