/*
 * Connection states: offline, connecting, hosting, or joined as a client.
 */
namespace ZaltaRel.Net
{
    public enum NetMode
    {
        Offline,
        Connecting,
        Host,
        Client,
    }
}
