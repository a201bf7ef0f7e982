/*
 * Sends packets one at a time through a physical interface and paces them with a 100 ms
 * DispatcherTimer. Callers queue packets, each with a reply timeout, or pauses. ProcessQ sends or
 * starts at most one queue head per call, and while a reply is awaited it only checks for the
 * timeout. Incoming frames are decoded into packets and end the wait unless they themselves ask
 * for a reply. They then raise PacketReceived and rerun ProcessQ on the application dispatcher.
 * Nothing is queued until Open has been called.
 */
using System;
using System.Windows.Threading;
using System.Collections.Generic;
using Comms.Packet;

namespace Comms
{
    public class Connection
    {
        /// <summary>
        /// Queue entry: a packet with timeOut as its reply wait in ms, or, when isDelay is set, a
        /// pause of timeOut ms with no packet.
        /// </summary>
        private class QItem
        {
            public Ipacket packet;
            public int timeOut;
            public bool isDelay;
        }

        List<QItem> q;
        int timeout;
        bool waitForReply;
        /// <summary>
        /// Remaining pause in ms, counted down by 100 per tick; nothing is dequeued until it
        /// reaches zero or below.
        /// </summary>
        int delaySending;
        DispatcherTimer commsTmr;
        DateTime timeSent;
        QItem sentPacket;
        public bool isOpen { get; private set; }
        public IphyInterface phyInterface;
        byte[] txFrame;
        public delegate void PacketReceivedDelegate(Ipacket packet);
        public event PacketReceivedDelegate PacketReceived;
        public delegate void PacketTimeOutDelegate(Ipacket packet, int timeout);
        public event PacketTimeOutDelegate PacketTimeOut;

        public Connection(IphyInterface phy)
        {
            q = new List<QItem>();
            txFrame = new byte[2048];
            waitForReply = false;
            delaySending = 0;
            timeSent = DateTime.Now;
            sentPacket = null;
            phyInterface = phy;
            phyInterface.FrameReceived += this.FrameReceived;
            commsTmr = new DispatcherTimer();
            commsTmr.Interval = TimeSpan.FromMilliseconds(100.0);
            isOpen = false;
        }

        /// <summary>
        /// Unsubscribing first leaves exactly one handler of each kind however often Open is
        /// called, including the one added in the constructor.
        /// </summary>
        public bool Open()
        {
            isOpen = phyInterface.Open();
            phyInterface.FrameReceived -= this.FrameReceived;
            phyInterface.FrameReceived += this.FrameReceived;
            commsTmr.Tick -= this.CommsTmrTick;
            commsTmr.Tick += this.CommsTmrTick;
            commsTmr.Start();
            return isOpen;
        }

        public void Close()
        {
            phyInterface.FrameReceived -= this.FrameReceived;
            commsTmr.Tick -= this.CommsTmrTick;
            commsTmr.Stop();
            phyInterface.Close();
            isOpen = false;
        }

        /// <summary>
        /// Tries to send at once; if a reply is awaited or a pause is running, the packet goes out
        /// on a later tick. A timeout of 0 or less means no reply is awaited.
        /// </summary>
        public void SendPacket(Ipacket packet, int timeoutms)
        {
            if (!isOpen)
                return;

            QItem item = new QItem();
            item.packet = packet;
            item.timeOut = timeoutms;
            item.isDelay = false;
            q.Add(item);
            ProcessQ();
        }

        /// <summary>
        /// Puts the last sent entry back at the head; it goes out on the next tick or received
        /// frame.
        /// </summary>
        public void ReSend()
        {
            if (!isOpen)
                return;

            q.Insert(0, sentPacket);
        }

        /// <summary>
        /// The pause starts when it reaches the head and rounds up to whole ticks: 250 becomes 150,
        /// 50, then -50, so the next item goes on the third tick, about 300 ms later.
        /// </summary>
        public void DelaySending(int timeMs)
        {
            if (!isOpen)
                return;

            QItem item = new QItem();
            item.timeOut = timeMs;
            item.isDelay = true;
            q.Add(item);
        }

        public void FlushQ()
        {
            q.Clear();
            waitForReply = false;
        }

        void CommsTmrTick(Object sender, EventArgs e)
        {
            if(delaySending > 0)
            {
                delaySending -= 100;
            }
            ProcessQ();
        }

        void ProcessQ()
        {
            if (!waitForReply)
            {
                if (q.Count > 0 && delaySending <= 0)
                {
                    if (!q[0].isDelay)
                    {
                        sentPacket = q[0];
                        if (sentPacket != null)
                        {
                            timeout = sentPacket.timeOut;
                            waitForReply = false;
                            if (timeout > 0)
                                waitForReply = true;
                            int length = sentPacket.packet.Serialise(ref txFrame, txFrame.Length);
                            phyInterface.SendFrame(txFrame, length);
                            q.Remove(sentPacket);
                            timeSent = DateTime.Now;
                        }
                    }
                    else
                    {
                        delaySending = q[0].timeOut;
                        q.Remove(q[0]);
                    }
                }
            }
            else
            {
                // A timeout is noticed only when a tick or frame runs this, so it can fire up to
                // about 100 ms late; clearing the wait lets the next call send the following item.
                TimeSpan delta = DateTime.Now - timeSent;
                if (delta.TotalMilliseconds >= timeout)
                {
                    waitForReply = false;
                    if(PacketTimeOut != null)
                    {
                        PacketTimeOut(sentPacket.packet, sentPacket.timeOut);
                    }
                }
            }
        }

        void FrameReceived(byte[] frame, int length)
        {
            Ipacket packet = null;

            if (length > 0)
            {
                if (frame[0] == 1)
                {
                    packet = new PacketV1();
                }
            }
            if (packet != null && packet.Deserialise(frame, length))
            {
                PacketV1 packetV1 = (PacketV1)packet;
                if (!packetV1.header.SendReply)
                    waitForReply = false;

                if (PacketReceived != null)
                {
                    try
                    {
                        // Handlers and queue processing are marshalled to the dispatcher because
                        // the interface may raise frames on another thread; failures to invoke are
                        // swallowed.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PacketReceived(packet);
                        }));
                    }
                    catch
                    {}
                }
                try
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ProcessQ();
                    }));
                }
                catch
                {}
            }
        }
    }
}
