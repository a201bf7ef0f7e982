namespace Comms.Packet
{
    /// <summary>
    /// Interface used by each packet implementation.
    /// </summary>
    public interface Ipacket
    {
        /// <summary>
        /// frame is passed by ref, so an implementation may replace the array.
        /// </summary>
        int Serialise(ref byte [] frame, int maxLength);
        bool Deserialise(byte[] frame, int length);
    }
}
