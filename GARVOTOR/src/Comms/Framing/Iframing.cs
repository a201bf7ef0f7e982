namespace Comms.Framing
{
    public enum FramingType {NONE = 0, COBS, NMEA}

    /// <summary>
    /// A struct, so copies share the data array but each has its own length.
    /// </summary>
    public struct Frame
    {
        /* data and length of frame */
        public byte[] data;
        public int length;
    };

    public interface IframingProtocol
    {
        FramingType framingType { get; }

        /* Find packet start in input data containing length bytes starting at offset location */
        Frame GetFrame(byte[] data, ref int offset, int length);

        /* Build framed data from bytes */
        Frame BuildFrame(byte[] bytes, int length);
    }
}
