using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MicroscopeCommon.Utilities
{
    /// <summary>
    /// Blocking TCP client for one host and port. Connect must succeed before Send, any Receive
    /// overload or DataAvailable is used, since they all use the socket that Connect creates.
    /// </summary>
    public class TcpConnection
    {

        /// <summary>
        /// Create a TcpConnection instance.
        /// </summary>
        /// <param name="ipAddress">The IP Address of the host to connect with.</param>
        /// <param name="port">The port of the host to connect with.</param>
        /// <exception cref="ArgumentNullException">If the ipAddress is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If the port is not between 0 and 65535.</exception>
        public TcpConnection(string ipAddress, int port)
        {
            // Only null is rejected here. An address that does not parse is caught in Connect,
            // which then returns false.
            if (ipAddress == null)
            {
                throw new ArgumentNullException("IPAddress");
            }

            // The bounds are inclusive, so 0 and 65535 are both accepted.
            if (port < 0 || port > 65535)
            {
                throw new ArgumentOutOfRangeException("port");
            }

            this.ipAddress = ipAddress;
            this.port = port;

            this.connected = false;
        }

        /// <summary>
        /// Connect the underlying socket and complete the first part of the handshake.
        /// </summary>
        /// <returns>True if the connection process has succeeded, false otherwise.</returns>
        public bool Connect()
        {
            // A second call keeps the existing socket instead of opening another one.
            if (this.connected)
            {
                return true;
            }

            bool valid = IPAddress.TryParse(this.ipAddress, out IPAddress? ip);
            if (!valid)
            {
                // Invalid IP address.
                return false;
            }


            // The socket is IPv4 only.
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Disabling Nagle's algorithm sends short commands at once instead of holding them
            // back to merge with later data.
            this.socket.NoDelay = true;
            byte[] inArray = BitConverter.GetBytes(1);
            if (OperatingSystem.IsWindows()) this.socket.IOControl(-1744830448, inArray, null);
            // The value is in milliseconds. A send that blocks longer than this throws
            // SocketException, which Send turns into false.
            this.socket.SendTimeout = 500;

            try
            {
                // Only SocketException is caught. Any other exception from Connect reaches the
                // caller, and connected stays false.
                this.socket.Connect(new IPEndPoint(ip, this.port));
            }
            catch (SocketException)
            {
                return false;
            }

            // Set only after a successful connect, so a failed attempt can simply be retried.
            this.connected = true;
            return true;
        }

        /// <summary>
        /// Shutdown and close the underlying socket.
        /// </summary>
        public void Disconnect()
        {
            // Close socket.
            if (this.connected)
            {
                // Shutdown comes before Close so both directions are ended first. Clearing
                // connected makes a second call do nothing and lets Connect build a new socket.
                this.socket.Shutdown(SocketShutdown.Both);
                this.socket.Close();
                this.connected = false;
            }
        }

        /// <summary>
        /// Sends the given data to the remote host.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <returns>Whether the sending the data was successful.</returns>
        public bool Send(byte[] data)
        {
            // Socket.Send may accept fewer bytes than asked, so the loop continues from the offset
            // until every byte is out. An empty array returns true without sending anything.
            int progress = 0;
            while (progress < data.Length)
            {
                int length;
                try
                {
                    length = this.socket.Send(data, progress, data.Length - progress, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                if (length > 0)
                {
                    progress += length;
                }
                else
                {
                    // A zero-byte send is treated as failure so the loop cannot spin forever.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses the available data from the remote host into the given buffer.
        /// </summary>
        /// <param name="buffer">The buffer to read data into.</param>
        /// <returns>Whether reading the data was successful.</returns>
        public bool Receive(byte[] buffer, byte[] termination, int timeout = 10000)
        {
            // Fills buffer from index 0 until the bytes received end with termination. Only the
            // tail is compared, so extra bytes read after the terminator make the check fail and
            // reading continues.
            int bytesReceived = 0;

            while (true)
            {
                // We wait until the data is available.
                try
                {
                    // timeout is in milliseconds and Poll takes microseconds: 10000 ms becomes
                    // 10,000,000 µs. Above about 2,147,483 ms the product overflows int. The
                    // timeout applies to each wait, not to the whole message.
                    if (!this.socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    {
                        return false;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
                    
                int length;
                try
                {
                    // Once the buffer is full without a terminator, zero bytes are requested, the
                    // read returns 0 and the method returns false.
                    length = this.socket.Receive(buffer, bytesReceived, buffer.Length - bytesReceived, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }


                // A zero-length read after Poll reports readable means the peer closed the
                // connection.
                if (length > 0)
                {
                    bytesReceived += length;

                    bool check = true;
                    // Fewer bytes than the terminator cannot end with it.
                    if (bytesReceived >= termination.Length)
                    {
                        for (int i = 0; i < termination.Length; i++)
                        {
                            if(termination[i] != buffer[bytesReceived + i - termination.Length])
                            {
                                check = false;
                            }
                        }
                    }
                    else
                    {
                        check = false;
                    }

                    if (check)
                    {
                        break;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Parses the available data from the remote host into the given buffer.
        /// </summary>
        /// <param name="buffer">The buffer to read data into.</param>
        /// <returns>Whether reading the data was successful.</returns>
        public int ReceiveCount(byte[] buffer, byte[] termination, int timeout = 10000)
        {
            // Same reading rule as the bool Receive. Returns the payload length without the
            // terminator, or -1 on timeout, socket error or closed connection.
            int bytesReceived = 0;

            while (true)
            {
                // We wait until the data is available.
                try
                {
                    if (!this.socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    {
                        return -1;
                    }
                }
                catch (SocketException)
                {
                    return -1;
                }

                int length;
                try
                {
                    length = this.socket.Receive(buffer, bytesReceived, buffer.Length - bytesReceived, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return -1;
                }


                if (length > 0)
                {
                    bytesReceived += length;

                    bool check = true;
                    if (bytesReceived >= termination.Length)
                    {
                        for (int i = 0; i < termination.Length; i++)
                        {
                            if (termination[i] != buffer[bytesReceived + i - termination.Length])
                            {
                                check = false;
                            }
                        }
                    }
                    else
                    {
                        check = false;
                    }

                    if (check)
                    {
                        break;
                    }
                }
                else
                {
                    return -1;
                }
            }

            // Example: 12 bytes received ending in CRLF return 10.
            return bytesReceived - termination.Length;
        }


        /// <summary>
        /// Reads until buffer is exactly full, with no terminator involved. Returns null on success
        /// or a text describing the failure, so callers must test for null.
        /// </summary>
        public string? Receive(byte[] buffer, int timeout = 10000)
        {
            int bytesReceived = 0;

            // An empty buffer still polls and reads once, gets 0 bytes and reports "No data
            // received."
            do
            {
                int length;
                try
                {
                    // We wait until the data is available.
                    if (!this.socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    {
                        return "Timeout reached.";
                    }

                    length = this.socket.Receive(buffer, bytesReceived, buffer.Length - bytesReceived, SocketFlags.None);
                }
                catch (SocketException ex)
                {
                    return "Socket error occurred: " + ex.Message;
                }

                if (length <= 0)
                {
                    return "No data received.";
                }

                bytesReceived += length;

            } while (bytesReceived != buffer.Length);

            return null;
        }

        /// <summary>
        /// Indicates whether any data is available on the socket to be read.
        /// </summary>
        /// <param name="timeout">The maximal waiting period for a response.</param>
        /// <returns></returns>
        public int DataAvailable(int timeout = 100)
        {
            // Returns 1 if readable, 0 if nothing arrived within the timeout, and -1 on a socket
            // error. A closed connection also counts as readable.
            try
            {
                // We wait until the data is available.
                return this.socket.Poll(timeout * 1000, SelectMode.SelectRead) ? 1 : 0;
            }
            catch (SocketException)
            {
                return -1;
            }
        }

        private string ipAddress;
        private int port;
        private Socket socket;
        private bool connected;

    }

    
}
