/*
 * Declares the contract each physical link implements: open and close it, send frames, and raise
 * an event carrying each received frame and its length.
 */
namespace Comms
{
    public delegate void FrameReceivedDelegate(byte[] frame, int length);
    public enum PhyType { SERIAL = 0, USB, NETWORK };

    public interface IphyInterface
    {
        PhyType type { get; set; }
        bool Open();
        void Close();
        void SendFrame(byte[] frame, int length);
        event FrameReceivedDelegate FrameReceived;
    }
}
