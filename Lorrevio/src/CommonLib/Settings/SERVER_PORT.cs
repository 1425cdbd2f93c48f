/*
 * Names the server ports and socket kinds that settings can refer to.
 */
namespace CommonLib.Settings
{
    public enum SERVER_PORT { HTTP, HTTPS, Monitoring, DEVICES_SOCKET };
}
