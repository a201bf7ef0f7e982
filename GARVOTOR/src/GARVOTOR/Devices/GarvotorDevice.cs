/*
 * Models one remote device reached over a serial, USB or network connection from Comms.CommsMgr,
 * and runs the discovery handshake with it. Connect creates or opens the connection, hooks its
 * packet-received and timeout events, and sends a GetDescriptor request. Replies addressed to this
 * host fill in the identity fields, set connected and raise ReplyReceived. Timeouts are resent up
 * to three times, then a one-second timer keeps re-requesting the descriptor until a reply
 * arrives. Each of UseSerial, UseUSB, UseNetwork and SetConnection calls Disconnect first, so
 * Connect must follow them; the nested AutoPoller repeats one command through SendMsg while the
 * device is connected.
 */
using System.Windows.Threading;

namespace GARVOTOR.Devices
{
   public class GarvotorDevice
   {
      #region Constructors
      //###########################################################################################
      public GarvotorDevice(GarvotorDevice device)
      {
         // Copies identity and connection settings from another device, but takes its own host
         // serial number from CommsMgr.GetNextSrcAddress instead of copying it, and starts with
         // its own timers and a zero fail count.
         commsEventsubscribed = false;

         targetPid = device.targetPid;                                 // New ID to change device
         pid = device.pid;
         pn = device.pn;
         sn = device.sn;
         config = device.config;
         firmwarePartNum = device.firmwarePartNum;
         firmwareVersion = device.firmwareVersion;
         mode = device.mode;
         connected = device.connected;

         connectionInfo = device.connectionInfo;
         // isMultiDrop is reset to false rather than copied.
         isMultiDrop = false;

         address = device.address;                                     // Address of device to send to
         // The host address always has part number 1, so its packed value is 0x10000 plus the
         // serial number, e.g. serial 5 gives 0x00010005.
         hostAddress.pn = 1;                                           // Host address to say messages are from
         hostAddress.sn = Comms.CommsMgr.GetNextSrcAddress();

         connection = device.connection;
         if (connection != null)
         {
            // The copy adds a share only if the manager already counts this connection as shared;
            // the connection object itself is reused, not reopened.
            if (Comms.CommsMgr.IsConnectionShared(connection))
            {
               Comms.CommsMgr.ShareConnection(connection);
            }
            // Events are hooked here only for an open connection; otherwise Connect hooks them
            // later, and commsEventsubscribed stops a second subscription.
            if (connection.isOpen == true)
            {
               connection.PacketReceived += PacketReceived;
               connection.PacketTimeOut += PacketTimeOut;
               commsEventsubscribed = true;
            }
         }

         Log = device.Log;
         stdTimeout = device.stdTimeout;
         failCount = 0;
         // Each tick calls GetDescriptor. The timer is started only by PacketTimeOut once retries
         // run out, and stopped by any reply or by Disconnect.
         DiscoverDeviceTmr = new DispatcherTimer();
         DiscoverDeviceTmr.Tick += DiscoverDeviceTmr_Tick;
         DiscoverDeviceTmr.Interval = new System.TimeSpan(0, 0, 0, 0, 1000);

         // Ticks once per second and counts blockMsgTimer down, so the block time set by
         // InvokeBootloader is a number of seconds.
         blockMsgTmr = new DispatcherTimer();
         blockMsgTmr.Tick += BlockMsgTmr_Tick;
         blockMsgTmr.Interval = new System.TimeSpan(0, 0, 0, 0, 1000);
         blockMsgTimer = 0;

         System.Console.WriteLine("New device create from device");
      }

      //###########################################################################################
      public GarvotorDevice(uint dstAddress = 0xFFFFFFFF)
      {
         commsEventsubscribed = false;

         stdTimeout = 500;                            // Default timeout 500 ms
         failCount = 0;

         targetPid = DevicePid.Unknown;                              // New PID to send to device                                        
         pid = DevicePid.Unknown;                                    // PID received from device
         sn = 0;
         pn = 0;
         config = 0;                                  // Configuration register 
         firmwarePartNum = 0;                         // Firmware part number
         firmwareVersion = 0;                            // Firmware version number
         // The default 0xFFFFFFFF equals globalAddress; the setter splits it into pn 0xFFFF and sn
         // 0xFFFF, which AddressToString shows as "xxxx-xxxx".
         address.val = dstAddress;                    // Address of device to send to
         mode = DeviceMode.Unknown;                   // Device in normal or bootloader mode
         connected = false;

         connectionInfo.iFace = Comms.PhyType.SERIAL;
         connectionInfo.interfaceError = false;
         // These serial defaults are only used once Connect creates the connection; nothing is
         // opened here.
         connectionInfo.port = Comms.CommsMgr.GetFirstPortNum();
         connectionInfo.baud = 9600;
         isMultiDrop = false;

         hostAddress.pn = 1;                          // Host address to say messages are from
         hostAddress.sn = Comms.CommsMgr.GetNextSrcAddress();

         // Stays null until Connect or SetConnection supplies a connection, and SendCmd drops
         // every command while it is null.
         connection = null;

         Log = new GARVOTOR.core.StatusLog();
         DiscoverDeviceTmr = new DispatcherTimer();
         DiscoverDeviceTmr.Tick += DiscoverDeviceTmr_Tick;
         DiscoverDeviceTmr.Interval = new System.TimeSpan(0, 0, 0, 0, 1000);

         blockMsgTmr = new DispatcherTimer();
         blockMsgTmr.Tick += BlockMsgTmr_Tick;
         blockMsgTmr.Interval = new System.TimeSpan(0, 0, 0, 0, 1000);
         blockMsgTimer = 0;

         System.Console.WriteLine("New device create with src address " + hostAddress.ToString() + " dst address " + AddressToString());
      }

      
      //###########################################################################################
      ~GarvotorDevice()
      {
         // The finalizer only logs; it does not unhook events or release the shared connection, so
         // Disconnect must be called for that.
         System.Console.WriteLine("device destroyed src address " + hostAddress.ToString() + " dst address " + AddressToString());
      }
      #endregion

      #region DiscoverDeviceTmr_Tick
      //###########################################################################################
      void DiscoverDeviceTmr_Tick(object sender, System.EventArgs e)
      {
         // Each tick resends the descriptor request with stdTimeout, so a reply is awaited and the
         // retry logic in PacketTimeOut applies to it.
         GetDescriptor();
      }
      #endregion

      #region Interface
      //###########################################################################################
      public void UseSerial(int port, int baudrate)
      {
         // Disconnecting first releases the old connection and leaves connection null, so the new
         // port and baud rate only take effect at the next Connect.
         Disconnect();
         connectionInfo.iFace = Comms.PhyType.SERIAL;
         connectionInfo.port = port;
         connectionInfo.baud = baudrate;
      }

      //###########################################################################################
      public void UseUSB(int vid, int pid)
      {
         Disconnect();
         connectionInfo.iFace = Comms.PhyType.USB;
         connectionInfo.vid = vid;
         // These vid and pid values select the USB connection and are separate from the device's
         // own pid property.
         connectionInfo.pid = pid;
      }

      //###########################################################################################
      public void UseNetwork()
      {
         Disconnect();
         // The network interface takes no parameters; Connect gets it from
         // CommsMgr.GetNetworkConnection.
         connectionInfo.iFace = Comms.PhyType.NETWORK;
      }

      //###########################################################################################
      public void SetConnection(Comms.Connection conn)
      {
         // conn must not be null, since its phyInterface is read at once. The connection is
         // neither opened nor hooked here; Connect does both, because Disconnect cleared
         // commsEventsubscribed.
         Disconnect();
         connection = conn;
         connectionInfo.iFace = connection.phyInterface.type;
         connectionInfo.interfaceError = false;
         connectionInfo.port = Comms.CommsMgr.GetConnectionPort(connection);
         connectionInfo.baud = Comms.CommsMgr.GetConnectionBaudrate(connection);
         // As in the copy constructor, a share is added only if the manager already reports the
         // connection as shared.
         if (Comms.CommsMgr.IsConnectionShared(connection))
         {
            Comms.CommsMgr.ShareConnection(connection);
         }
      }

      //###########################################################################################
      public bool Connect()
      {
         // Create connection if necessary
         if (connection == null)
         {
            // New serial connections use 8 data bits, no parity, one stop bit and COBS framing.
            // Serial and USB connections are registered as shared, the network connection is not.
            if (connectionInfo.iFace == Comms.PhyType.SERIAL)
            {
               connection = Comms.CommsMgr.GetSerialConnection(connectionInfo.port, connectionInfo.baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One, Comms.Framing.FramingType.COBS);
               // The baud rate is read back from the manager, because the connection it returns
               // may run at a rate other than the one requested.
               connectionInfo.baud = Comms.CommsMgr.GetConnectionBaudrate(connection);
               Comms.CommsMgr.ShareConnection(connection);
            }
            else if (connectionInfo.iFace == Comms.PhyType.USB)
            {
               connection = Comms.CommsMgr.GetUsbConnection(connectionInfo.vid, connectionInfo.pid);
               Comms.CommsMgr.ShareConnection(connection);
            }
            else if (connectionInfo.iFace == Comms.PhyType.NETWORK)
            {
               connection = Comms.CommsMgr.GetNetworkConnection();
            }
         }

         //Open the connection
         if (connection != null)
         {
            if (connection.isOpen == false)
            {
               connection.Open();
            }
            // interfaceError is true exactly when the open attempt left the connection closed.
            connectionInfo.interfaceError = !connection.isOpen;

            //Start discover device
            if (connection.isOpen == true)
            {
               // Subscribing twice would deliver every packet and timeout to the handlers twice.
               if(commsEventsubscribed == false)
               {
                  connection.PacketReceived += PacketReceived;
                  connection.PacketTimeOut += PacketTimeOut;
                  commsEventsubscribed = true;
               }
               Log.AddLine("Searching for device...");
               // 100 is above the retry limit of 3, so if the first descriptor request times out,
               // no resends happen and the discovery timer starts at once. Any reply sets
               // failCount back to 0.
               failCount = 100;        //Start with failure timeout set to end search
               GetDescriptor();
               // True means the connection is open and the request is sent, not that a device
               // answered; connected only becomes true in PacketReceived.
               return true;
            }
         }
         return false;
      }

      //###########################################################################################
      public void Disconnect()
      {
         // Unhooks both handlers and releases this device's share of the connection before
         // dropping it. Setting connected to false raises ConnectionEvent only if it was true.
         // blockMsgTmr is left running.
         if (connection != null)
         {
            connection.PacketReceived -= PacketReceived;
            connection.PacketTimeOut -= PacketTimeOut;
            Comms.CommsMgr.UnShareConnection(connection);
            connection = null;
         }
         connectionInfo.interfaceError = false;
         commsEventsubscribed = false;
         DiscoverDeviceTmr.Stop();
         connected = false;
         pid = DevicePid.Unknown;
         mode = DeviceMode.Unknown;
      }
      #endregion

      #region Rx Messages
      //###########################################################################################
      public void PacketReceived(Comms.Packet.Ipacket packetx)
      {
         // The cast assumes every packet is a PacketV1; any other Ipacket type throws
         // InvalidCastException.
         Comms.Packet.PacketV1 packet = (Comms.Packet.PacketV1)packetx;
         GenericCommand cmd = (GenericCommand)packet.header.command;

         // 0x10001 is the packed value for part number 1, serial 1. Debug text from the current
         // device address to that host address is logged as UTF-8, whatever this instance's own
         // host address is.
         if((packet.header.dstAddress == 0x10001) && (packet.header.srcAddress == address.val) && (cmd == GenericCommand.debugMsg))
         {
            string str = System.Text.Encoding.UTF8.GetString(packet.payload, 0, packet.payload.Length);
            Log.AddLine(str);
         }

         // Only packets for this host's address or the global address go on; packets for other
         // hosts sharing the connection are ignored.
         if ((packet.header.dstAddress == hostAddress.val) || (packet.header.dstAddress == globalAddress))
         {
            int i = 0;
            failCount = 0;
            // The device address takes the sender's address. After discovery with the global
            // address, later commands therefore go to the device that answered.
            address.val = packet.header.srcAddress;

            // Only replies stop the discovery timer, mark the device connected and raise
            // ReplyReceived; any other packet for this host only resets failCount and the address.
            if (packet.header.isReply == true || (packet.header.isReply == true && packet.header.SendReply == true))
            {
               DiscoverDeviceTmr.Stop();

               if (cmd == GenericCommand.GetDescriptor)
               {
                  // 14 bytes is sn, pn and pid at 2 bytes each, config at 4, then firmware part
                  // number and version at 2 each. If the length is wrong, an error is logged and
                  // the fields keep their old values, but the device is still marked connected
                  // below.
                  if (PayloadLengthWrong(packet, 14) == false)
                  {
                     // Each call moves i past the bytes it reads, so the order of these reads must
                     // match the payload layout.
                     sn = Comms.CommsMgr.Get16BitValue(packet.payload, ref i);
                     pn = Comms.CommsMgr.Get16BitValue(packet.payload, ref i);
                     pid = (DevicePid)Comms.CommsMgr.Get16BitValue(packet.payload, ref i);
                     config = Comms.CommsMgr.Get32BitValue(packet.payload, ref i);
                     firmwarePartNum = Comms.CommsMgr.Get16BitValue(packet.payload, ref i);
                     firmwareVersion = Comms.CommsMgr.Get16BitValue(packet.payload, ref i);

                     // Bit 0 of the configuration register marks bootloader mode; any other bits
                     // do not affect the mode.
                     if ((config & 1) == 1)
                     {
                        mode = DeviceMode.Bootloader;
                     }
                     else
                     {
                        mode = DeviceMode.Normal;
                     }

                     if (mode == DeviceMode.Bootloader)
                     {
                        Log.AddLine(IdToName(pid) + " in bootloader mode version " + FirmwareVersionToString() + ", serial number " + AddressToString());
                     }
                     else
                     {
                        Log.AddLine(IdToName(pid) + " found, serial number " + AddressToString() + ", firmware version " + FirmwareVersionToString());
                     }
                  }
               }

               // Any reply counts, whatever the command; the setter raises ConnectionEvent only
               // when the value changes.
               connected = true;
               if (ReplyReceived != null)
               {
                  ReplyReceived(packet);
               }
            }
         }
      }

      //###########################################################################################
      public void PacketTimeOut(Comms.Packet.Ipacket packet, int timeout)
      {
         // Only timeouts of packets sent from this host address are handled, so packets of other
         // devices on a shared connection are ignored.
         if (((Comms.Packet.PacketV1)packet).header.srcAddress == hostAddress.val)
         {
            // SendCmd sets SendReply only when the timeout is above zero, so commands sent with
            // timeout 0 never retry.
            if (((Comms.Packet.PacketV1)packet).header.SendReply == true)
            {
               // failCount goes 0 to 1, 2, 3 with one resend each time; the fourth timeout takes
               // the else branch. After Connect it starts at 100, so that branch runs at once.
               if (failCount < 3)
               {
                  failCount++;
                  connection.ReSend();
                  Log.AddLine("Packet timed out... re-sending");
                  // USB connections are reopened after each resend.
                  if (connection.phyInterface.type == Comms.PhyType.USB)
                  {
                     connection.Open();
                  }
               }
               else
               {
                  // Guarded so the search message is logged once, on the change from connected to
                  // not connected.
                  if (connected == true)
                  {
                     Log.AddLine("Searching for devices...");
                     connected = false;
                  }

                  if (ReplyTimeOut != null)
                  {
                     ReplyTimeOut(packet, timeout);
                  }

                  // Once started, the timer keeps calling GetDescriptor every second until a reply
                  // stops it or Disconnect runs.
                  if (DiscoverDeviceTmr.IsEnabled == false)
                  {
                     DiscoverDeviceTmr.Start();
                  }
               }
            }
         }
      }
      #endregion

      #region Send Messages
      //###########################################################################################
      public void Reset()
      {
         // The reset is sent with timeout 0, so no reply is awaited, and the connection then holds
         // back further sending for 1000 ms.
         SendCmd((int)GenericCommand.Reset, 0, null);
         if (connection != null)
         {
            connection.DelaySending(1000); // Give device time to reset
         }
      }

      //###########################################################################################
      public void GetDescriptor()
      {
         // With no target pid the request carries no payload. Otherwise the pid goes low byte
         // first, e.g. a value of 0x0123 is sent as 0x23, 0x01.
         byte[] data = null;
         if (targetPid != DevicePid.Unknown)
         {
            data = new byte[2];
            data[0] = (byte)((int)targetPid);
            data[1] = (byte)((int)targetPid >> 8);
         }

         SendCmd((int)GenericCommand.GetDescriptor, stdTimeout, data);
      }

      //###########################################################################################
      public void SetPidSn(int pid, int variant, int sn, int config)
      {
         // All values go low byte first: 16 bits each of sn, variant and pid, then 32 bits of
         // config, so only the low 16 bits of the first three are sent. The command is sent
         // without waiting for a reply.
         byte[] data = new byte[10];
         data[0] = (byte)(sn >> 0); 
         data[1] = (byte)(sn >> 8);
         data[2] = (byte)(variant >> 0);
         data[3] = (byte)(variant >> 8);
         data[4] = (byte)(pid >> 0);
         data[5] = (byte)(pid >> 8);
         data[6] = (byte)(config >> 0); 
         data[7] = (byte)(config >> 8);
         data[8] = (byte)(config >> 16);
         data[9] = (byte)(config >> 24);

         SendCmd((int)GenericCommand.SetPidSn, 0, data);
      }

      //###########################################################################################
      public void InvokeBootloader(int msgBlockTime)
      {
         // The four payload bytes are fixed and sent unchanged with every bootloader request.
         byte[] data = new byte[4];
         data[0] = 0x78;
         data[1] = 0x56;
         data[2] = 0x34;
         data[3] = 0x12;

         // The block counter is set before sending; SendCmd itself is not blocked, so this command
         // still goes out. From then on SendMsg drops messages until the counter runs down, e.g. 5
         // blocks them for about five ticks of one second.
         blockMsgTimer = msgBlockTime;
         blockMsgTmr.Start();
         SendCmd((int)GenericCommand.InvokeBootloader, 0, data);
      }

      //###########################################################################################
      public void SetDebugLevel(DebugLevel level)
      {
         byte[] data = new byte[1];
         data[0] = (byte)level;

         // The level is cast to a byte, so off (-1) is sent as 0xFF; a reply is awaited with
         // stdTimeout.
         SendCmd((int)GenericCommand.setDebugLevel, stdTimeout, data);
      }

      void BlockMsgTmr_Tick(object sender, System.EventArgs e)
      {
         // A block time of zero or less stops the timer on its first tick.
         blockMsgTimer--;
         if(blockMsgTimer <= 0)
         {
            blockMsgTmr.Stop();
         }
      }


      /// <summary>
      /// Silently drops the message while the device is in bootloader mode or a block is running;
      /// the caller gets no sign of it.
      /// </summary>
      public void SendMsg(int cmd, int timeout, byte[] data = null)
      {
         if (mode != DeviceMode.Bootloader)
         {
            if (blockMsgTimer <= 0)
            {
               SendCmd(cmd, timeout, data);
            }
         }
      }
      

      //###########################################################################################
      public void SendCmd(int cmd, int timeout, byte[] data)
      {
         // Returns without sending before Connect has opened and hooked the connection, so the
         // timeout handling can never miss a packet sent here.
         if ((connection == null) || (connection.isOpen == false) || (commsEventsubscribed == false))
         {
            return;
         }

         Comms.Packet.PacketV1 packet = new Comms.Packet.PacketV1();
         packet.header.command = (byte)cmd;
         // A positive timeout asks the device to reply, which brings the packet into the resend
         // and rediscovery logic of PacketTimeOut.
         if (timeout > 0)
         {
            packet.header.SendReply = true;
         }
         else
         {
            packet.header.SendReply = false;
         }

         // This is the global address until the first reply teaches the device's real address.
         packet.header.dstAddress = address.val;
         packet.header.srcAddress = hostAddress.val;
         packet.payload = data;
         connection.SendPacket(packet, timeout);
      }
      #endregion

      #region AutoPoller
      /// <summary>
      /// Sends one command on a timer through SendMsg while enabled, connected and not in
      /// bootloader mode, keeping at most one request waiting unless the last one is over 1000 ms
      /// old. ReplyReceived clears the wait; with interval 0 it also sends the next request at
      /// once, so polling runs back to back.
      /// </summary>
      public class AutoPoller
      {
         GarvotorDevice device;
         DispatcherTimer tmr;
         int command;
         bool waitForReply;
         System.DateTime timeSent;

         public AutoPoller(GarvotorDevice dev, int cmd)
         {
            device = dev;
            command = cmd;
            waitForReply = false;
            timeSent = System.DateTime.Now;

            tmr = new DispatcherTimer();
            // tmr must already exist here, because the interval and enabled setters both use it.
            interval = 100;
            enabled = false;
         }

         bool _enabled;
         public bool enabled
         {
            get { return _enabled; }
            set
            {
               _enabled = value;
               if (_enabled == true)
               {
                  // Removing the handler before adding it keeps exactly one handler, even when
                  // enabled is set to true again and again.
                  tmr.Tick -= TmrTick;
                  tmr.Tick += TmrTick;
                  tmr.Start();
               }
               else
               {
                  tmr.Tick -= TmrTick;
                  tmr.Stop();
               }
            }
         }

         int _interval;
         public int interval
         {
            get { return _interval; }
            set
            {
               _interval = value;
               // Values below 20 ms become 0, meaning polling is driven by replies, with a 1 s
               // timer as fallback. E.g. 10 gives 0 and a 1000 ms tick, while 250 gives a 250 ms
               // tick.
               if (_interval < 20)
               {
                  _interval = 0;                                  
                  tmr.Interval = new System.TimeSpan(0, 0, 0, 0, 1000);  // Default interval at 1 second
               }
               else
               {
                  tmr.Interval = new System.TimeSpan(0, 0, 0, 0, _interval);
               }
            }
         }

         void TmrTick(object sender, System.EventArgs e)
         {
            // The 1000 ms age check resends when a reply never arrived, so one lost reply cannot
            // stop the polling.
            if ((waitForReply == false) || ((System.DateTime.Now - timeSent).TotalMilliseconds > 1000))
            {
               Send();
            }
         }
         public void ReplyReceived()
         {
            waitForReply = false;
            if (interval == 0)
            {
               Send();
            }
         }

         void Send()
         {
            if ((enabled == true) && (device.connected == true) && (device.mode != DeviceMode.Bootloader))
            {
               device.SendMsg(command, device.stdTimeout, null);
               waitForReply = true;
               timeSent = System.DateTime.Now;
            }
         }
      }
      #endregion

      #region Structures and Enumerations

      //###########################################################################################
      public delegate void ReplyReceivedDelegate(Comms.Packet.Ipacket packet);
      /// <summary>
      /// Raised for every reply to this host or the global address, after any descriptor fields
      /// have been stored.
      /// </summary>
      public event ReplyReceivedDelegate ReplyReceived;

      //############################################################################################
      public delegate void ReplyTimeOutDelegate(Comms.Packet.Ipacket packet, int timeout);
      /// <summary>
      /// Raised only after the resends for a packet from this host have run out.
      /// </summary>
      public event ReplyTimeOutDelegate ReplyTimeOut;

      //###########################################################################################
      public delegate void ConnectionEventDelegate(bool connected);
      /// <summary>
      /// Raised by the connected setter, and only when the value actually changes.
      /// </summary>
      public event ConnectionEventDelegate ConnectionEvent;

      //###########################################################################################
      public enum DebugLevel
      {
         /// <summary>
         /// off is -1 and is sent as the byte 0xFF; the other levels count up from 0.
         /// </summary>
         off = -1,
         Emergency = 0,
         Alert,
         Critical,
         Error,
         Warning,
         Notice,
         Informational,
         debug,
      }


      //###########################################################################################
      public enum GenericCommand : byte
      {
         /// <summary>
         /// Values are sent as the command byte; counting up from Reset = 1, debugMsg is 6.
         /// </summary>
         None = 0,       // Used if want to send a custom command
         Reset = 1,      // Reset the device
         GetDescriptor,  // Get device descriptor
         SetPidSn,       // Set PID, Serial number and configuration
         InvokeBootloader,
         setDebugLevel,
         debugMsg,
      }

      //###########################################################################################
      public enum DeviceMode
      {
         /// <summary>
         /// Unknown until a descriptor reply sets it; Disconnect sets it back to Unknown.
         /// </summary>
         Unknown = 0,
         Normal,
         Bootloader,
      }

      /// <summary>
      /// Packs a part number and serial number into the 32-bit address used in packet headers.
      /// </summary>
      public struct DeviceAdress
      {
         public int sn;
         public int pn;
         public uint val  // Value send in packets
         {
            // The part number is shifted into the upper 16 bits and only the low 16 bits of the
            // serial number are kept, e.g. pn 1 and sn 5 give 0x00010005.
            get { return (uint)((pn << 16) | (sn & 0xFFFF)); }
            // Splits the value back into its halves, e.g. 0xFFFFFFFF gives pn 0xFFFF and sn
            // 0xFFFF.
            set { pn = (int)(value >> 16); sn = (int)value & 0xFFFF; }
         }
      }

      //###########################################################################################
      public struct ConnectionDetails
      {
         /// <summary>
         /// port and baud are used for serial, vid and pid for USB, and network uses neither.
         /// </summary>
         public Comms.PhyType iFace;
         public bool interfaceError;
         public int port;
         public int baud;
         public int vid;
         public int pid;
      }
      #endregion

      #region Properties
      //###########################################################################################
      public Comms.Connection connection;
      /// <summary>
      /// interfaceError is set by Connect when opening fails and cleared by Disconnect and
      /// SetConnection.
      /// </summary>
      public ConnectionDetails connectionInfo;
      /// <summary>
      /// Changed by every incoming packet for this host to that packet's source address.
      /// </summary>
      public DeviceAdress address;              // Address to send to
      public DeviceAdress hostAddress;          // Address of host that messages are from
      /// <summary>
      /// Set from the descriptor reply; Disconnect sets it back to Unknown.
      /// </summary>
      public DevicePid pid { get; private set; }                  // Device identifier read from device
      /// <summary>
      /// When not Unknown, this is sent as the payload of every GetDescriptor request.
      /// </summary>
      public DevicePid targetPid { get; set; }                    // Device identifier to put into device
      public int pn { get; private set; }                         // Part number read from device
      public int sn { get; private set; }                         // Serial number read from device
      public int config { get; private set; }                     // Device configuration (Contains flag for bootloader mode)
      public int firmwarePartNum { get; private set; }                          // Firmware part number
      public int firmwareVersion { get; private set; }                          // Firmware Version
      public DeviceMode mode { get; private set; }                              // Device state (bootloader or normal)
      public GARVOTOR.core.StatusLog Log { get; set; }
      /// <summary>
      /// Used as the reply timeout for descriptor, debug-level and polled requests.
      /// </summary>
      public int stdTimeout;           // Primary timout in ms
      public bool isMultiDrop { get; set; }

      /// <summary>
      /// Packets to this address are accepted as well as those to hostAddress, and it is the
      /// default destination.
      /// </summary>
      public uint globalAddress = 0xFFFFFFFF;
      bool _connected;
      /// <summary>
      /// Only this class can set it, so the connected state changes only through replies, timeouts
      /// and Disconnect.
      /// </summary>
      public bool connected
      {
         get { return _connected; }
         private set
         {
            if (_connected != value)
            {
               _connected = value;
               if (ConnectionEvent != null)
               {
                  ConnectionEvent(_connected);
               }
            }
         }
      }

      #endregion

      #region Private Variables
      /// <summary>
      /// Counts resends of the current request, and Connect sets it to 100.
      /// </summary>
      int failCount;
      DispatcherTimer DiscoverDeviceTmr;
      /// <summary>
      /// Also checked by SendCmd, so nothing is sent while the handlers are unhooked.
      /// </summary>
      bool commsEventsubscribed;
      DispatcherTimer blockMsgTmr; 
      /// <summary>
      /// Counted in ticks of blockMsgTmr, which are one second apart.
      /// </summary>
      int blockMsgTimer;   // Used to stop messages for a period of time 
     
      #endregion

      #region Public Methods

      //###########################################################################################
      public string AddressToString()
      {
         // Each half prints as four digits, or xxxx when it is 0xFFFF, e.g. pn 12 and sn 345 give
         // "0012-0345".
         string pns = "xxxx";
         string sns = "xxxx";  
         if (address.pn != 0xFFFF)
         {
            pns = address.pn.ToString("0000");
         }
         if (address.sn != 0xFFFF)
         {
            sns = address.sn.ToString("0000");
         }
         return pns + "-" + sns;
      }

      //###########################################################################################
      public string FirmwareVersionToString()
      {
         if (((firmwareVersion >> 12) & 0xF) != 0)
         {
            return string.Format("V{0:0}.{1:0}.{2:0}.{3:0}", (firmwareVersion >> 12) & 0xF, (firmwareVersion >> 8) & 0xF,  (firmwareVersion >> 4) & 0xF, (firmwareVersion >> 0) & 0xF);
         }
         else if (((firmwareVersion >> 8) & 0xF) != 0)
         {
            return string.Format("V{0:0}.{1:0}.{2:0}", (firmwareVersion >> 8) & 0xF, (firmwareVersion >> 4) & 0xF, (firmwareVersion >> 0) & 0xF);
         }
         else if (((firmwareVersion >> 4) & 0xF) != 0)
         {
            return string.Format("V{0:0}.{1:0}", (firmwareVersion >> 4) & 0xF, (firmwareVersion >> 0) & 0xF);
         }
         else if (((firmwareVersion >> 0) & 0xF) != 0)
         {
            return string.Format("V{0:0}", (firmwareVersion >> 0) & 0xF);
         }
         return "";
      }


      //###########################################################################################
      public bool PayloadLengthWrong(Comms.Packet.PacketV1 packet, int correctLength)
      {
         // Needs the exact length, while PayloadTooShort accepts longer payloads; both log the
         // command number on failure.
         if (packet.payload.Length != correctLength)
         {
            DebugLog.SysLog.log(DebugLog.Severity.Error, "Packet payload length error, command " + packet.header.command.ToString());
            return true;
         }
         return false;
      }

      //###########################################################################################
      public bool PayloadTooShort(Comms.Packet.PacketV1 packet, int correctLength)
      {
         if (packet.payload.Length < correctLength)
         {
            DebugLog.SysLog.log(DebugLog.Severity.Error, "Packet payload length error, command " + packet.header.command.ToString());
            return true;
         }
         return false;
      }

      //###########################################################################################
      public static string IdToName(DevicePid id)
      {
         // Any id not listed falls back to the enum's own ToString, which is the number for
         // undefined values.
         switch (id)
         {
            case DevicePid.Unknown:             return "Unknown";
            case DevicePid.ISA500:              return "ISA500";
            case DevicePid.ISD4000:             return "ISD4000";
            case DevicePid.ISS360:              return "ISS360";
            case DevicePid.TestJig:             return "Test Jig";
         }
         return id.ToString();
      }
      #endregion
   }
}
