/*
 * LDAP service contract: a result event plus paired subscribe and unsubscribe calls.
 */
using System.ComponentModel;

namespace ValmeTra
{
    public interface ILdapService
    {
        event PropertyChangedEventHandler ActionResultReceived;
        void MessageReceivedSubscribe();
        void MessageReceivedUnSubscribe();
    }
}
