/*
 * Wraps one TCP socket to a station and reports failures by flipping IsConnected instead of
 * throwing. Connect opens the socket; Receive, Send and SendPacket then use it. Any socket error
 * closes the socket, marks the client disconnected and logs the message. After that, Connect must
 * be called again, since it is the only method that makes a new socket. IP records the address
 * that was last tried, and StationName is stored for callers.
 */
using System;
using System.Net.Sockets;
using System.Windows.Controls;

using BkLogger;

namespace BLDCMaster
{
    class BkTcpClient
    {
        private Socket client_sock;
        private MainWindow mainWindow;

        /// <summary>
        /// Read once when the class is first used, so a LogManager must already have been created
        /// for this to be non-null.
        /// </summary>
        private static readonly BkLogger.ILog logger = BkLogger.LogManager.GetLogger();
        public BkTcpClient(MainWindow wnd)
        {
            mainWindow = wnd;
        }

        public void Connect(string addr, int port)
        {
            // Set before the attempt, so IP holds the address even when connecting fails.
            IP = addr;

            client_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            try
            {
                client_sock.Connect(addr, port);

                IsConnected = true;
            }
            catch (Exception err)
            {
                IsConnected = false;
                client_sock.Close();
                logger.Debug(addr + " " + err.Message);
            }
        }

        public void Close()
        {
            //  Client socket을 닫는다.
            client_sock.Close();
        }

        /// <summary>
        /// Maps the three known status bytes to text; any other code gives an empty string.
        /// </summary>
        private string GetStationStatus(byte code)
        {
            string status = "";

            switch (code)
            {
                case 0xA1:
                    status = "Ready";
                    break;
                case 0xA2:
                    status = "Not Ready";
                    break;
                case 0xA3:
                    status = "Not Running";
                    break;
            }
            return status;
        }

        /// <summary>
        /// Reads up to the whole buffer's size. A result of 0 means either that an error occurred
        /// or that the peer closed the connection; IsConnected tells which.
        /// </summary>
        public int Receive(byte[] buffer, int length)
        {
            try
            {
                return client_sock.Receive(buffer, buffer.Length, SocketFlags.None);
            }
            catch(Exception err)
            {
                IsConnected = false;
                client_sock.Close();
                logger.Info("Receive() > " + err.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the bytes sent, or 0 when the send throws.
        /// </summary>
        public int Send(byte[] buffer, int nBytes)
        {
            int sendSize = 0;
            try {
                sendSize = client_sock.Send(buffer, nBytes, SocketFlags.None);
            }
            catch(Exception err)
            {
                IsConnected = false;
                client_sock.Close();
                logger.Debug("Send() > " + err.Message);
                return sendSize;
            }
            return sendSize;
        }

        /// <summary>
        /// Frames a message as a 4-byte length from BitConverter, in the machine's byte order,
        /// followed by the payload. For example, 300 bytes go out as 4 length bytes and then 300
        /// data bytes. Errors are only logged, so callers learn of failure through IsConnected.
        /// </summary>
        public void SendPacket(byte[] buffer, int toSendLength)
        {
            byte[] sendBuf = BitConverter.GetBytes(toSendLength);
            try
            {
                client_sock.Send(sendBuf, sendBuf.Length, SocketFlags.None);
                client_sock.Send(buffer, toSendLength, SocketFlags.None);
            }
            catch(Exception err)
            {
                IsConnected = false;
                client_sock.Close();
                logger.Debug("SendPacket() > " + err.Message);
            }
        }

        public void SendFileThread()
        {


        }

        public bool IsConnected
        {
            get;
            set;
        }

        public string IP
        {
            get;
            set;
        }

        public string StationName
        {
            get;
            set;
        }
    }
}
