using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NLog;

namespace RenroTor
{
    /// <summary>
    /// This class implements the write request of TFTP, in octet mode, which
    /// the units use to take firmware images.
    /// 
    /// <p>TFTP code resources:<br/>
    /// http://tools.ietf.org/html/rfc1350</p>
    /// </summary>
    internal static class TFTP
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int OpWriteRequest = 2;
        private const int OpData = 3;
        private const int OpAck = 4;
        private const int OpError = 5;
        private const int BlockSize = 512;

        /// <summary>
        /// Milliseconds to wait for an acknowledgement before the last packet is sent again.
        /// </summary>
        private const int AckTimeout = 2000;

        /// <summary>
        /// The port the unit takes requests on: TFTP's well-known port. Only the tests set it, to
        /// the port of a loopback server of their own.
        /// </summary>
        internal static int ServerPort = 69;

        /// <summary>
        /// Carries the error code of a TFTP error packet (0 when the failure is not the unit's).
        /// </summary>
        public class TFTPException : DorteVel.Exceptions.GMException
        {
            public TFTPException(int errorCode, string theMessage)
                : base(theMessage)
            {
                ErrorCode = errorCode;
            }

            public int ErrorCode { get; private set; }
        }

        /// <summary>
        /// Writes data to the unit as fileName. Each packet is sent again up to retries times
        /// when its acknowledgement does not come; an error packet from the unit ends the upload
        /// with a TFTPException.
        /// </summary>
        /// <param name="address">Address of the target unit</param>
        /// <param name="fileName">Name of the file to be created on the target unit</param>
        /// <param name="data">Byte sequence of the file to be written</param>
        /// <param name="retries">How often a packet is sent again before the upload fails</param>
        /// <param name="p">Progress and status updater (cannot be null)</param>
        public static void UploadFile(NetworkLocation address, string fileName, byte[] data, int retries, GALVITEC.GuiUpdater p)
        {
            try
            {
                p.Mode = GALVITEC.AnimationMode.Percent;
                p.Percent = 0;
                IPAddress host = Dns.GetHostAddresses(address.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                using (var udp = new UdpClient(AddressFamily.InterNetwork))
                {
                    udp.Client.ReceiveTimeout = AckTimeout;
                    var server = new IPEndPoint(host, ServerPort);
                    // The unit answers the request from a port of its own (its transfer ID), which
                    // then takes the data.
                    IPEndPoint peer = null;

                    byte[] mode = Encoding.ASCII.GetBytes("octet");
                    byte[] name = Encoding.ASCII.GetBytes(fileName);
                    var packet = new byte[4 + name.Length + mode.Length];
                    packet[1] = OpWriteRequest;
                    name.CopyTo(packet, 2);
                    mode.CopyTo(packet, 3 + name.Length);

                    ushort block = 0;
                    int offset = 0;
                    bool last = false;
                    while (true)
                    {
                        SendAndWaitAck(udp, packet, server, ref peer, block, retries);
                        p.Percent = data.Length == 0 ? 100 : 100.0 * offset / data.Length;
                        if (last)
                            break;

                        // The last block is shorter than 512 bytes, so an image of a multiple of
                        // 512 bytes ends with an empty block.
                        int count = Math.Min(BlockSize, data.Length - offset);
                        last = count < BlockSize;
                        block++;
                        packet = new byte[4 + count];
                        packet[1] = OpData;
                        packet[2] = (byte)(block >> 8);
                        packet[3] = (byte)block;
                        Array.Copy(data, offset, packet, 4, count);
                        offset += count;
                    }
                }
            }
            catch (Exception ex)
            {
                p.Text = ex.Message;
                throw;
            }
            finally
            {
                p.Mode = GALVITEC.AnimationMode.Static;
            }
        }

        private static void SendAndWaitAck(UdpClient udp, byte[] packet, IPEndPoint server, ref IPEndPoint peer, ushort block, int retries)
        {
            for (int attempt = 0; ; attempt++)
            {
                udp.Send(packet, packet.Length, peer ?? server);
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = udp.Receive(ref from);
                        if (peer == null)
                            peer = from;
                        else if (!peer.Equals(from))
                            continue; // not this transfer's peer
                        if (reply.Length < 4)
                            continue;

                        int opcode = reply[0] << 8 | reply[1];
                        int number = reply[2] << 8 | reply[3];
                        if (opcode == OpError)
                            throw new TFTPException(number, Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0'));
                        // A repeated acknowledgement of the previous block is not answered, so a
                        // delayed packet does not double the traffic.
                        if (opcode == OpAck && number == block)
                            return;
                    }
                }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode != SocketError.TimedOut)
                        throw;
                    if (attempt >= retries)
                        throw new TFTPException(0, String.Format("No acknowledgement of block {0} from {1}.", block, peer ?? server));
                    Logger.Trace("Sending block {0} to {1} again", block, peer ?? server);
                }
            }
        }
    }
}
