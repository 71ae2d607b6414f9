/*
 * Commands a client can be told to carry out; each member has an explicit number, so adding a
 * member does not shift the others.
 */
namespace ValmeTra
{
    public enum ClientAction
    {
        None = 0,
        Disconnect = 1,
        Reconnect = 2,
        Pause = 3,
        Update = 4,
        UpdateAndRestart = 5,
        Restart = 6,
        SendLogs = 7,
        SendConfig = 8,
        UploadConfig = 9,
        UploadConfigAndRestart = 10,
        UploadNLogConfig = 11,
        SendCertInfo = 12,
        ServiceStop = 13,
        ServiceStart = 14
    }
}
