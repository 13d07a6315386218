/*
 * Holds the state of two batteries, decoded from a 10-byte payload or from its own ToString text,
 * and tells from it whether the power is AC or Batteries. FromData and FromString return an
 * all-zero value for input they reject. ManikinPower reports that all-zero value as Unknown, or as
 * AC once HasReceivedBatteryStatus is set.
 */
using System;

namespace UpdateService
{
    public struct T_BATTERIES_STAT
    {
        public byte Batt1ConnStat;
        public byte Batt2ConnStat;
        public ulong Batt1TimeToEmpty;
        public ulong Batt2TimeToEmpty;
        public ulong Batt1RelativeChargeState;
        public ulong Batt2RelativeChargeState;
        /// <summary>
        /// Set by the caller; lets an all-zero reading be told apart from no reading.
        /// </summary>
        private bool hasReceivedBatteryStatus;
        public bool HasReceivedBatteryStatus
        {
            get { return hasReceivedBatteryStatus; }
            set { hasReceivedBatteryStatus = value; }
        }
        public enum ManikinPowerEnum
        {
            Unknown,
            AC,
            Batteries,
            NonValid,
        };
        private const string Prefix = "T_BATTERIES_STAT";
        public ManikinPowerEnum ManikinPower
        {
            get
            {
                if (Batt1ConnStat == 0 && Batt2ConnStat == 0 && Batt1TimeToEmpty == 0 && Batt2TimeToEmpty == 0 && Batt1RelativeChargeState == 0 && Batt2RelativeChargeState == 0)
                {
                    if (hasReceivedBatteryStatus)
                        return ManikinPowerEnum.AC;
                    else
                        return ManikinPowerEnum.Unknown;    
                }
                // A time-to-empty of 65535 on either battery counts as AC.
                if (Batt1TimeToEmpty == 65535 || Batt2TimeToEmpty == 65535)
                {
                    return ManikinPowerEnum.AC;
                }
                return ManikinPowerEnum.Batteries;
            }
        }
        /// <summary>
        /// The field order here is conn1, conn2, time1, time2, charge1, charge2, which is the order
        /// FromString reads back.
        /// </summary>
        public override string ToString()
        {
            return string.Format("T_BATTERIES_STAT({0},{1},{2},{3},{4},{5})",Batt1ConnStat,Batt2ConnStat,Batt1TimeToEmpty,Batt2TimeToEmpty,Batt1RelativeChargeState,Batt2RelativeChargeState);
        }
        /// <summary>
        /// Each battery's bytes are ordered status, charge, time. Example: data[0]=1, data[1..2]=00
        /// 50 gives charge 80, and data[3..4]=FF FF gives time 65535, which reads as AC. Any length
        /// other than 10 returns the default.
        /// </summary>
        public static T_BATTERIES_STAT FromData(byte[] data)
        {
            var result = new T_BATTERIES_STAT();
            if (data.Length != 10)
                return result;
            result.Batt1ConnStat = data[0];
            result.Batt1RelativeChargeState = (Convert.ToUInt64((data[1]) << 8)) + data[2];
            result.Batt1TimeToEmpty = (Convert.ToUInt64((data[3]) << 8)) + data[4];
            result.Batt2ConnStat = data[5];
            result.Batt2RelativeChargeState = (Convert.ToUInt64((data[6]) << 8)) + data[7];
            result.Batt2TimeToEmpty = (Convert.ToUInt64((data[8]) << 8)) + data[9];
            return result;
        }
        public static T_BATTERIES_STAT FromString(string data)
        {
            var result = new T_BATTERIES_STAT();
            if (string.IsNullOrEmpty(data))
                return result;
            if (!data.StartsWith(Prefix))
                return result;
            // Strips the prefix, the opening parenthesis and the last character. Example:
            // "T_BATTERIES_STAT(1,0,120,0,80,0)" (32 characters) gives Substring(17, 14) =
            // "1,0,120,0,80,0".
            var items = data.Substring(Prefix.Length + 1, data.Length - Prefix.Length - 2).Split(',');
            if (items.Length != 6)
                return result;
            // HasReceivedBatteryStatus is not restored, and a non-numeric item makes Parse throw.
            result.Batt1ConnStat = byte.Parse(items[0]);
            result.Batt2ConnStat = byte.Parse(items[1]);
            result.Batt1TimeToEmpty = ulong.Parse(items[2]);
            result.Batt2TimeToEmpty = ulong.Parse(items[3]);
            result.Batt1RelativeChargeState = ulong.Parse(items[4]);
            result.Batt2RelativeChargeState = ulong.Parse(items[5]);
            return result;
        }

    }
}
