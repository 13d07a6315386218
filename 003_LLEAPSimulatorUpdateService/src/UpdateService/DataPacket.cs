/*
 * Holds one baseboard message and converts it to and from bytes. The layout is a 2-byte big-endian
 * data length, then counter, revision, message type, class ID and message ID (one byte each), then
 * the data. BaseboardClient places serialized packets inside its size-framed stream and rebuilds
 * them from received bytes. The revision is static and so shared by all packets: parsing any
 * packet sets it, and every later SerializePacket writes that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdateService
{
    /// <summary>
    /// Data Package for communication with the SimMan 3G baseboard
    /// </summary>
    public class DataPacket
    {
        private Byte m_Ctr;
        /// <summary>
        /// Static: holds the value from the last parsed packet, or 0 if none has been parsed.
        /// </summary>
        private static Byte m_Revision;
        private Byte m_TypeOfMessage;
        private Byte m_ClassID;
        private Byte m_MsgID;
        private Byte[] m_Data;

        /// <summary> 
        /// Creates new DataPacket 
        /// </summary>
        public DataPacket(Byte pckCtr, Byte messageType, Byte ClassID, Byte messageID, Byte[] dataToSend)
        {
            // There is no revision argument; the shared static revision is written when this
            // packet is serialized.
            m_Ctr = pckCtr;
            m_TypeOfMessage = messageType;
            m_ClassID = ClassID;
            m_MsgID = messageID;
            m_Data = dataToSend;
            
        }

        //Creates a DataPacket from an array of byte
        public DataPacket(Byte[] serializedString)
        {
            // Needs at least the 7 header bytes. Example: 00 02, five header bytes, then two data
            // bytes, 9 bytes in all, gives datalength 2 with data copied from offset 7. Extra
            // trailing bytes are ignored.
            if (serializedString.Length >= 7)
            {
                UInt16 datalength;

                datalength = (ushort)(serializedString[0] << 8);
                datalength += serializedString[1];

                if (serializedString.Length < 7 + datalength)
                    throw new Exception("Incomplete DataPacket received");
                
                m_Ctr = serializedString[2];
                m_Revision = serializedString[3];
                m_TypeOfMessage = serializedString[4];
                m_ClassID = serializedString[5];
                m_MsgID = serializedString[6];
                m_Data = new Byte[datalength];
                
                for (int loop = 0; loop < datalength; loop++)
                {
                    m_Data[loop] = serializedString[7 + loop];
                }
            }
            else
            {
                throw new Exception("Incomplete DataPacket received");
            }
        }

        /// <summary>
        /// Parses the same way and also reports bytesUsed = 7 + data length, so a caller can step
        /// to the next packet in a shared buffer.
        /// </summary>
        public DataPacket(Byte[] serializedString, ref int bytesUsed)
        {
            if (serializedString.Length >= 7)
            {
                UInt16 datalength;

                datalength = (ushort)(serializedString[0] << 8);
                datalength += serializedString[1];

                if (serializedString.Length < 7 + datalength)
                    throw new Exception("Incomplete DataPacket received");

                m_Ctr = serializedString[2];
                m_Revision = serializedString[3];
                m_TypeOfMessage = serializedString[4];
                m_ClassID = serializedString[5];
                m_MsgID = serializedString[6];
                m_Data = new Byte[datalength];

                for (int loop = 0; loop < datalength; loop++)
                {
                    m_Data[loop] = serializedString[7 + loop];
                }
                bytesUsed = 7 + datalength;
            }
            else
            {
                throw new Exception("Incomplete DataPacket received");
            }
        }


        //Creates a byte array from all the Dataelements.
        public byte[] SerializePacket()
        {
            // Data longer than 65535 bytes cannot fit the 2-byte length field.
            if (m_Data.Length > UInt16.MaxValue)
                throw new Exception("DataPacket m_Data field to long");
            Byte[] Output = new Byte[m_Data.Length + 7];

            Output[0] = (Byte)((m_Data.Length & 0xFF00) >> 8);
            Output[1] = (Byte)(m_Data.Length & 0x00FF);
            Output[2] = m_Ctr;
            Output[3] = m_Revision;
            Output[4] = m_TypeOfMessage;
            Output[5] = m_ClassID;
            Output[6] = m_MsgID;
            m_Data.CopyTo(Output, 7);


            return Output;
        }

        public byte getClassId
        {
            get { return m_ClassID; }
        }

        public byte getMsgId
        {
            get { return m_MsgID; }
        }

        /// <summary>
        /// Returns the internal array itself, so a caller's changes alter this packet.
        /// </summary>
        public byte[] getData
        {
            get { return m_Data; }
        }

    }
}
