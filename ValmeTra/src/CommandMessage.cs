/*
 * Holds a client id, a command string, its result text and a list of addresses.
 */
using System.Collections.Generic;

namespace ValmeTra
{
    public class CommandMessage
    {
        public string? ClientId { get; set; }
        public string Command { get; set; }
        public string Result { get; set; }
        public List<string> AddressList { get; set; }

    }
}
