/*
 * The callbacks are settable Action properties, not events, so assigning one replaces the previous
 * handler.
 */
using System;
using System.ComponentModel;

namespace ValmeTra.Services
{
    public interface IClientLdapService
    {
        Action<object, PropertyChangedEventArgs> ActionResultReceived { get; set; }
        Action<object, PropertyChangedEventArgs> PropertyChanged { get; set; }
    }
}
