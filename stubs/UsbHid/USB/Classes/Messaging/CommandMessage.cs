// Part of the stand-in for the USB HID library (see UsbHidDevice.cs).
namespace UsbHid.USB.Classes.Messaging
{
    /// <summary>
    /// An output report: report id 0, the command byte, then the parameters.
    /// </summary>
    public class CommandMessage
    {
        public byte[] MessageData { get; private set; }

        public CommandMessage(byte command, byte[] parameters)
        {
            MessageData = new byte[parameters.Length + 2];
            MessageData[1] = command;
            parameters.CopyTo(MessageData, 2);
        }
    }
}
