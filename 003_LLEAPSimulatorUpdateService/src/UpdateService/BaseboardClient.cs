/*
 * Keeps one shared TCP connection to the baseboard and frames DataPacket traffic over it.
 * Connecting is asynchronous: ConnectBaseBoard starts BeginConnect, and tcpConnectionCallBack
 * stores the stream when the connect completes. connectingLock and m_Connecting keep attempts from
 * overlapping, and MakeConnection retries up to five times. Outgoing frames carry a fixed ASCII
 * prefix and a 2-byte size at both ends. Incoming frames have the two sizes but no prefix, and
 * their bytes collect in inputList so a frame split across reads can be finished on a later call.
 * Both read methods drop the whole buffer when a size is below 5 or the trailing size differs from
 * the leading one, and the stream must be connected before any write or read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UpdateService
{
    /// <summary>
    ///  Singelton class to handle the connection to the baseboard trough tcp/ip
    /// </summary>

    public sealed class BaseboardClient
    {
        private IAsyncResult m_AsyncResult;

        /// <summary>
        /// Received bytes not yet used up as whole frames. Both read methods share this buffer, and
        /// it is cleared on Disconnect or on a framing error.
        /// </summary>
        private List<Byte> inputList;
        private TcpClient m_TcpClient = null;
        private NetworkStream m_NetworkStream = null;
        /// <summary>
        /// When true, MakeConnection stops retrying after its current attempt. It is static, so it
        /// affects every caller.
        /// </summary>
        public static bool abortedOperations = false;
        private static readonly BaseboardClient instance = new BaseboardClient();

        private BaseboardClient()
        {
            inputList = new List<byte>();
            // The 15-byte ASCII prefix that WriteToStream puts before every outgoing frame.
            preHeader = System.Text.Encoding.ASCII.GetBytes("SAPSPROTOCOL" + "://");
        }

        public static BaseboardClient Instance
        {
            get
            {
                return instance;
            }
        }

        public bool DataAvailable

        {
            get { if (m_NetworkStream == null) return false; else return m_NetworkStream.DataAvailable; }
        }
        /// <summary>
        /// Guards m_TcpClient and m_Connecting across caller threads and the connect callback.
        /// m_NetworkStream is assigned outside it.
        /// </summary>
        object connectingLock = new object();
        /// <summary>
        /// Makes up to five attempts, each a ConnectBaseBoard call (which waits about a second)
        /// followed by 100 ms. It stops early once connected or when abortedOperations is set. On
        /// failure the client is closed and nulled, so isConnected reads false.
        /// </summary>
        public bool MakeConnection(IPAddress address, int port)
        {
            int i = 0;
            do
            {
                ConnectBaseBoard(address, port);
                Thread.Sleep(100);
            }
            while (++i < 5 && (!this.isConnected && !abortedOperations));

            if (!this.isConnected)
                lock (connectingLock)
                {
                    if (m_TcpClient != null) m_TcpClient.Close();
                    m_TcpClient = null;
                }

            return this.isConnected;
        }
        /// <summary>
        /// True from BeginConnect until the callback runs, so a second ConnectBaseBoard cannot
        /// replace a client that is still connecting.
        /// </summary>
        static bool m_Connecting = false;
        /// <summary>
        /// Runs when BeginConnect completes and ends the connect on the client passed as state. The
        /// stream is published only on success, and m_Connecting is cleared either way.
        /// </summary>
        void tcpConnectionCallBack(IAsyncResult asyncResult)
        {

            if (asyncResult.AsyncState != null)
            {
                TcpClient tcpClient = (TcpClient)asyncResult.AsyncState;
                try
                {
                    tcpClient.EndConnect(asyncResult);
                    // Until this runs the stream field is null: DataAvailable reports false and
                    // the write and read methods cannot work.
                    m_NetworkStream = tcpClient.GetStream();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error in EndConnect");
                    System.Console.WriteLine(e.Message);
                }
            }
            else
                Log.Error("AsyncState is null");
            lock (connectingLock)
            {
                m_Connecting = false;
            }
        }

        /// <summary>
        /// Starts one asynchronous connect and returns without its result, so callers check
        /// isConnected afterwards. The port is recorded even when an attempt is already running; in
        /// that case it only waits 100 ms.
        /// </summary>
        public void ConnectBaseBoard(IPAddress ipadress, int port)
        {
            lock (connectingLock)
            {
                _port = port;
                if (m_Connecting)
                {
                    Log.Info("Already connecting");
                    Thread.Sleep(100);
                    return;
                }
            }
            if (!this.isConnected)
            {
                lock (connectingLock)
                {
                    if (m_TcpClient != null) m_TcpClient.Close();
                    m_TcpClient = new TcpClient();
                    m_Connecting = true;
                    // The client is passed as state so the callback finishes the connect on the
                    // client it belongs to, even if m_TcpClient has been replaced meanwhile.
                    m_AsyncResult = m_TcpClient.BeginConnect(ipadress, port, tcpConnectionCallBack, m_TcpClient);
                }
                // Wait to make sure we have connection
                System.Threading.Thread.Sleep(1000);
            }
        }

        private int _port;
        public int Port
        {
            get { return _port; }
        }


        /// <summary>
        /// TcpClient.Connected reflects the last socket operation, so a dropped link can still read
        /// true until a write or read fails.
        /// </summary>
        public bool isConnected
        {
            get
            {
                lock (connectingLock)
                {
                    if (m_TcpClient == null)
                        return false;
                    return m_TcpClient.Connected;
                }
            }
        }

        public void Disconnect()
        {
            lock (connectingLock)
            {
                if (m_TcpClient != null)
                {
                    m_TcpClient.Close();
                    m_TcpClient = null;
                    m_NetworkStream = null;
                    // Bytes of a frame from the closed connection would misalign the next one.
                    inputList.Clear();
                }
            }
        }

        /// <summary>
        /// Sends the bytes exactly as given, with no prefix or size fields. An IOException drops
        /// the connection before it is rethrown.
        /// </summary>
        public void WriteRawTCPToStream(Byte[] output)
        {
            try
            {
                // Write to stream
                m_NetworkStream.Write(output, 0, output.Length);
            }
            catch (System.IO.IOException e)
            {
                Disconnect();
                throw e;
            }
        }

        /// <summary>
        /// Returns whatever a single read of up to 1024 bytes brings, as ASCII and without framing.
        /// A timeout of zero or less keeps the stream's previous ReadTimeout.
        /// </summary>
        public string ReadRawTCPFromStream(int timeout = 1000)
        {
            try
            {
                if (timeout > 0)
                    m_NetworkStream.ReadTimeout = timeout;
                byte[] m_inputData = new byte[1024];
                int bytesRead = m_NetworkStream.Read(m_inputData, 0, 1024);
                return Encoding.ASCII.GetString(m_inputData, 0, bytesRead);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Disconnect();
                throw e;
            }
        }

        byte[] preHeader;

        public void WriteToStream(DataPacket dataPacket)
        {
            Byte[] output = dataPacket.SerializePacket();
            // The size counts the packet plus the leading and trailing 2-byte sizes, but not the
            // prefix.
            UInt16 packetSize = (UInt16)(output.Length + 4);
            if (packetSize > UInt16.MaxValue)
                throw new Exception("Serialized DataPacket is too long");

            // Example: a 9-byte packet gives size 13 and a 28-byte frame. The prefix is at 0–14,
            // 00 0D at 15–16, the packet at 17–25, and 00 0D again at 26–27.
            Byte[] newData = new Byte[packetSize + 15];
            preHeader.CopyTo(newData, 0);

            newData[preHeader.Length] = (byte)((packetSize & 0xFF00) >> 8);
            newData[preHeader.Length + 1] = (byte)(packetSize & 0x00FF);

            output.CopyTo(newData, preHeader.Length + 2);

            newData[preHeader.Length + packetSize - 2] = (Byte)((packetSize & 0xFF00) >> 8);
            newData[preHeader.Length + packetSize - 1] = (Byte)(packetSize & 0x00FF);

            m_NetworkStream.Write(newData, 0, newData.Length);
        }

        /// <summary>
        /// Reads once (up to 4096 bytes) and then walks every complete frame in inputList. Each
        /// frame's payload is a run of serialized packets, and pPacketList is emptied first.
        /// Packets already added stay in the list even when a later frame is rejected.
        /// </summary>
        public void ReadMultipleFromStream(int timeout, ref List<DataPacket> pPacketList)
        {
            ushort packetSize = 0;
            int rd = 0;

            Byte[] m_inputData = new Byte[4096];
            pPacketList.Clear();

            m_NetworkStream.ReadTimeout = timeout;
            rd = m_NetworkStream.Read(m_inputData, 0, m_inputData.Length);

            for (int i = 0; i < rd; i++)
                inputList.Add(m_inputData[i]);

            if (inputList.Count > 2)
            {
                // i is the read position; j is where the current frame began.
                UInt16 i = 0;
                UInt16 j = 0;
                while (i < inputList.Count)
                {
                    // A frame that is not complete yet stays for the next read.
                    if (i + 1 >= inputList.Count)
                    {
                        inputList.RemoveRange(0, i);
                        return;
                    }

                    packetSize = (ushort)(inputList[i] << 8);
                    packetSize += (ushort)inputList[i + 1];

                    // A size below 5 cannot hold both 2-byte sizes plus data, so the buffer is
                    // treated as out of step and dropped.
                    if (packetSize < 5)
                    {
                        inputList.Clear();
                        return;
                    }
                    // The frame is not fully received: the used frames are cut off and the partial
                    // one is kept.
                    if (i + packetSize > inputList.Count)
                    {
                        inputList.RemoveRange(0, i);
                        return;
                    }

                    UInt16 packetSize2;
                    packetSize2 = (UInt16)(inputList[i + packetSize - 2] << 8);
                    packetSize2 += (ushort)inputList[i + packetSize - 1];

                    i += 2;

                    if (packetSize2 == packetSize)
                    {
                        // The payload ends at j + packetSize − 2, just before the trailer.
                        // Example: 00 0D, a 9-byte packet starting 00 02, then 00 0D. The packet
                        // is copied from 2 to 10, i stops at 11, and skipping the trailer brings i
                        // and j to 13.
                        while (i < packetSize + j - 2)
                        {
                            if (i + 1 >= inputList.Count)
                            {
                                inputList.Clear();
                                return;
                            }

                            UInt16 packetSizes;
                            packetSizes = (ushort)(inputList[i] << 8);
                            packetSizes += (ushort)inputList[i + 1];
                            // Each inner packet is its 2-byte data length plus 5 header bytes plus
                            // the data, which is the DataPacket layout.
                            packetSizes = (ushort)(packetSizes + 7);

                            // An inner packet running past the received bytes means the frame
                            // disagrees with its own size, so everything is dropped.
                            if (i + packetSizes > inputList.Count)
                            {
                                inputList.Clear();
                                return;
                            }

                            m_inputData = new byte[packetSizes];

                            for (int k = 0; k < packetSizes; k++)
                                m_inputData[k] = inputList[i++];

                            pPacketList.Add(new DataPacket(m_inputData));
                        }
                        i += 2;
                        j = i;
                    }
                    else
                    {
                        inputList.Clear();
                        return;
                    }
                }
                // Every frame was used, so nothing is left over.
                inputList.Clear();
            }
        }

        /// <summary>
        /// Takes at most one packet per call. The payload between the two sizes is handed whole to
        /// DataPacket. pDataPacket stays null when no complete, matching frame is buffered yet.
        /// </summary>
        public void ReadFromStream(int timeout, ref DataPacket pDataPacket)
        {
            ushort packetSize = 0;
            byte[] m_inputData = new byte[1024];
            pDataPacket = null;
            int rd = 0;

            pDataPacket = null;

            m_NetworkStream.ReadTimeout = timeout;
            // A whole packet left by the last read is taken before the stream is read again.
            if (inputList.Count < 2 || ((inputList[0] << 8) + inputList[1]) > inputList.Count)
                rd = m_NetworkStream.Read(m_inputData, 0, m_inputData.Length);

            for (int i = 0; i < rd; i++)
                inputList.Add(m_inputData[i]);


            if (inputList.Count > 2)
            {
                packetSize = (ushort)(inputList[0] << 8);
                packetSize += (ushort)inputList[1];

                if (packetSize < 5)
                {
                    inputList.Clear();
                    return;
                }


                // A frame that is not complete stays in inputList untouched until a later call.
                if (packetSize <= inputList.Count)
                {
                    UInt16 dataSize;
                    dataSize = (ushort)(inputList[packetSize - 2] << 8);
                    dataSize += (ushort)inputList[packetSize - 1];

                    if (dataSize == packetSize)
                    {

                        byte[] data;
                        // The payload is the frame size minus the two 2-byte size fields.
                        data = new byte[packetSize - 4];
                        for (int i = 0; i < packetSize - 4; i++)
                            data[i] = inputList[2 + i];

                        // The frame is removed before the check below, so a rejected packet is not
                        // read again.
                        inputList.RemoveRange(0, packetSize);

                        pDataPacket = new DataPacket(data);
                        // For class ID 141, only message IDs 1–4, 17 and 18 pass; any other
                        // message in that class throws.
                        if (pDataPacket.getClassId == 141 && !((pDataPacket.getMsgId >= 1 && pDataPacket.getMsgId <= 4) || pDataPacket.getMsgId == 17 || pDataPacket.getMsgId == 18))
                        {
                            throw new Exception("Some unspecified bus error occurred.");
                        }
                    }
                    else
                        inputList.Clear();
                }

            }

        }


    }


}
