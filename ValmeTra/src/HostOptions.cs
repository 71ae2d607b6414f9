/*
 * Supplies a ten-second default shutdown timeout, copied into the host's options at startup.
 */
using System;
namespace ValmeTra
{
    public class HostOptions
    {
        public  TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(10);

    }
}
