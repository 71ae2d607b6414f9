/*
 * Holds two replaceable callbacks, no-ops by default, that Worker assigns to forward results and
 * log link state.
 */
using System.ComponentModel;

namespace ValmeTra.Services
{
    public class ClientLdapService : IClientLdapService
    {
        public Action<object, PropertyChangedEventArgs> ActionResultReceived { get; set; } = (sender, e) => { };
        public Action<object, PropertyChangedEventArgs> PropertyChanged { get; set; } = (sender, e) => { };
    }
}
