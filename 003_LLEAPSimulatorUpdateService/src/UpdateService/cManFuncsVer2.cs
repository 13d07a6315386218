using System;

namespace UpdateService
{
    /// <summary>
    /// Class to handle messages to the baseboard regarding gender, age.
    /// 
    /// </summary>
    public class cManFuncsVer2
    {
        private const UInt16 len = 6;
        public Int16 gender;
        public Int16 ageYear;
        public Int16 skinTone;

        public UInt16 Len()
        {
            return len;
        }
       
        public byte[] Serialize() //Creates a byte array used for storing as property
        {
            // Low byte first, the order BitConverter.ToInt16 reads back on little-endian machines.
            return new Byte[] { (Byte)(gender), (Byte)((gender) >> 8), (Byte)ageYear, (Byte)((ageYear) >> 8), (Byte)(skinTone), (Byte)((skinTone) >> 8) };
        }

        public cManFuncsVer2 DeSerialize(byte[] data)
        {
            // Any other length returns null and leaves the fields unchanged.
            if (data.Length == 6)
            {
                gender = BitConverter.ToInt16(data, 0);
                ageYear = BitConverter.ToInt16(data, 2);
                skinTone = BitConverter.ToInt16(data, 4);
                return this;
            }

            return null;
        }

    }
}
