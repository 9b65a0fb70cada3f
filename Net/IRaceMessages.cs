/*
 * Callbacks for incoming named race messages and for clients that leave.
 */
namespace ZaltaRel.Net
{
    public interface IRaceMessages
    {
        void OnRaceMessage(string name, System.UInt64 sender, Unity.Netcode.FastBufferReader reader);
        void OnClientLeft(System.UInt64 clientId);
    }
}
