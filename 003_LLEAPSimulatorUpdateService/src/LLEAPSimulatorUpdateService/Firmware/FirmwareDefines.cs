namespace LLEAPSimulatorUpdateService.Firmware
{
    /// <summary>
    /// The firmware boards of the manikin. A board's name is also its module id in the API and
    /// the name of its folder in the download area.
    /// </summary>
    public class FirmwareDefines
    {
        public enum FirmwareBoardType
        {
            BaseBoard,
            BaseBoardFFS,
            HeadBoard,
            ValveBoard,
            CompressorBoard,
            LegBoard,
            PulseBoard,
            SpO2LeftArm,
            SpO2RightArm,
            NiBPOscLeftArm,
            NiBPOscRightArm,
            ConvulsionLeftArm,
            ConvulsionRightArm,
            PulseLeftArm,
            PulseRightArm,
            IVBoard
        }

        /// <summary>
        /// The hardware generation, which decides the boot loader protocol and the hex parser.
        /// </summary>
        public enum FirmwareBoardGeneration
        {
            Gen1,
            Gen2,
            Gen3
        }
    }
}
