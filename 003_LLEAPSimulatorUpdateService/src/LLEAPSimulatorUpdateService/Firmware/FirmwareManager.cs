/*
 * Discovers and reflashes the firmware of a simulator's boards over one shared baseboard
 * connection, BaseboardClient.Instance. Initialize builds a table keyed by board type that holds
 * each board's request and response message ids, then polls the baseboard and every reachable
 * board to fill in hardware, application and boot versions. Install picks one of three protocols
 * from the manifest's updater: a raw stream to the baseboard boot port, a per-file transfer of an
 * unzipped folder, or row-by-row programming of a hex payload through the board's boot loader.
 * Initialize, Install, GetBaseboardVersion, RebootBaseboard and PollIsConnectedToPower serialize
 * on _accessLock. Because connection state lives in the shared client, Connect, ConnectIfNeeded
 * and Disconnect decide which port every later packet uses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Configuration;
using System.Collections;
using System.Linq;
using LLEAPSimulatorUpdateService;
using ManikinUpdateClient;
using LLEAPSimulatorUpdateService.Models;
using System.Diagnostics;
using Microsoft.Win32;

namespace LLEAPSimulatorUpdateService.Firmware
{
    /// <summary>
    /// Holds the board table, the configured address and ports, and the lock, but no socket of its
    /// own: every packet goes through BaseboardClient.Instance. Ports and address are set only by
    /// Initialize, except that DebugConnection can fill the address. Initialize must therefore run
    /// before Install, GetBoard or the connect helpers are used.
    /// </summary>
    public class FirmwareManager
    {
        #region Variables
        /// <summary>
        /// Board table keyed by type. It starts empty, and Initialize assigns a new table on every
        /// call, so the count is zero only before the first Initialize. That is how Initialize
        /// tells a fresh start from a repeat.
        /// </summary>
        private Dictionary<FirmwareDefines.FirmwareBoardType, FirmwareBoard> _boards = new Dictionary<FirmwareDefines.FirmwareBoardType, FirmwareBoard>();

        /// <summary>
        /// Taken with lock by Initialize, Install, GetBaseboardVersion and RebootBaseboard, and
        /// with a one-second TryEnter by PollIsConnectedToPower. Monitor locks are re-entrant on
        /// the same thread. That is what lets Install call Initialize while it still holds this
        /// lock.
        /// </summary>
        private object _accessLock = new object();
        /// <summary>
        /// Ports stay zero until Initialize reads them from app settings. The main port is used
        /// only by the power poll. The bootloader port carries raw baseboard updates and the REBOOT
        /// request. The service port carries nearly all packet exchanges.
        /// </summary>
        private int m_MainPort;
        private int m_BootLoaderPort;
        private int m_ServicePort;
        /// <summary>
        /// Address used for every connection. Initialize parses BaseBoardIP from settings and
        /// replaces it with the override when one is given. After a baseboard install, Initialize
        /// is called again with this value as the override, so an earlier override survives that
        /// reinitialization.
        /// </summary>
        public IPAddress m_IPAdress;

        /// <summary>
        /// Milliseconds to wait for enter-boot replies, and in Install for exit-boot replies. Gen3
        /// boards use the new-card value and every other generation uses the old-card value. Both
        /// are read once per instance through GetConfigInt, falling back to 250 and 8000 when the
        /// key is missing or not an integer.
        /// </summary>
        private int enterboot_newcard_timeout = GetConfigInt("enterboot_newcard_timeout", 250);
        private int enterboot_oldcard_timeout = GetConfigInt("enterboot_oldcard_timeout", 8000);

        /// <summary>
        /// Set only when Initialize gets a reply to the serial request. The reply's whole data
        /// field is decoded as ASCII without trimming. A failed request leaves the previous value.
        /// </summary>
        public string SimulatorSerial { get; set; }

        /// <summary>
        /// Records the skipVersionCheck argument of the latest Initialize call. It is set before
        /// the lock is taken and before any polling.
        /// </summary>
        public bool SkippedVersionCheck { get; set; }
        #endregion

        /// <summary>
        /// Disconnect acts on BaseboardClient.Instance, not on anything this instance owns.
        /// Finalizing any FirmwareManager therefore closes whatever connection that client holds at
        /// the time. Disconnect swallows its own errors, but it may still sleep on the finalizer
        /// thread when the last port was the service port.
        /// </summary>
        ~FirmwareManager()
        {
            Disconnect();
        }

        /// <summary>
        /// Steps in order: read the address and ports; rebuild the table; return early on
        /// -skipBaseboard; otherwise, unless skipVersionCheck is set, connect on the service port
        /// with up to three version probes. Then fall back to up to three BaseBoardEndUpdate
        /// reboots, read the serial, and run two polling passes. Everything runs under _accessLock.
        /// Errors after the table rebuild are logged rather than thrown, so callers still get a
        /// table when the hardware never answers.
        /// </summary>
        public void Initialize(string overrideBaseboardIP, bool skipVersionCheck = false)
        {
            SkippedVersionCheck = skipVersionCheck;
            lock (_accessLock)
            {


                // IPAddress.Parse and int.Parse throw when a setting is missing or malformed.
                // These calls come before the table is replaced and before the try block, so such
                // an error leaves Initialize with the previous table still in place.
                m_IPAdress = IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP"));
                if (overrideBaseboardIP != null)
                {
                    m_IPAdress = IPAddress.Parse(overrideBaseboardIP);
                }

                m_MainPort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardMainPort"));
                m_ServicePort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardServicePort"));
                m_BootLoaderPort = int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardBootloaderPort"));

                // Set when the boot pass puts any board other than BaseBoardFFS into boot. In that
                // case Initialize sleeps an extra two seconds after its final Disconnect, before
                // releasing the lock.
                bool WantWaitAfterwards = false;

                // True only on the first call for this instance, because the table is never empty
                // afterwards. On a repeat call, the boot pass skips boards that are neither Gen3
                // nor BaseBoardFFS.
                bool isFreshStart = _boards.Count == 0;
                // After type and generation, the ids passed come in request and response pairs in
                // this order: version, enter boot, erase flash, boot version, program, enable user
                // program, exit boot. A zero pair marks a step the board lacks. Only the Gen3
                // boards pass erase ids. BaseBoardFFS passes ids only in the boot-version slot, so
                // the version pass skips it and the boot pass reads it without entering boot.
                _boards = new Dictionary<FirmwareDefines.FirmwareBoardType, FirmwareBoard>();
                _boards[FirmwareDefines.FirmwareBoardType.BaseBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.BaseBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_BASE_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_BASE_B, UpdateService.T_BOOT_TYPES.M_BASE_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_BASE_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_BASE_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_BASE_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_BASE_B_PROG_DATA, UpdateService.T_BOOT_TYPES.M_BASE_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_BASE_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_BASE_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_BASE_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_BASE_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.BaseBoardFFS] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.BaseBoardFFS, FirmwareDefines.FirmwareBoardGeneration.Gen1, 0, 0, 0, 0, 0, 0, UpdateService.T_BOOT_TYPES.M_FS_REQ_VER, UpdateService.T_BOOT_TYPES.M_FS_RESP_VER, 0, 0, 0, 0, 0, 0);

                _boards[FirmwareDefines.FirmwareBoardType.HeadBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.HeadBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_HEAD, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_HEAD, UpdateService.T_BOOT_TYPES.M_HEAD_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_HEAD_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_HEAD_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_HEAD_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_HEAD_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_HEAD_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_HEAD_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_HEAD_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_HEAD_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_HEAD_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.ValveBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.ValveBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_VALVE_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_VALVE_B, UpdateService.T_BOOT_TYPES.M_VALVE_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_VALVE_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_VALVE_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_VALVE_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_VALVE_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_VALVE_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_VALVE_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_VALVE_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_VALVE_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_VALVE_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.CompressorBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.CompressorBoard, FirmwareDefines.FirmwareBoardGeneration.Gen2, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_COMP_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_COMP_B, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_COMPRESSOR_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.LegBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.LegBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_LEG_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_LEG_B, UpdateService.T_BOOT_TYPES.M_LEG_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_LEG_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_LEG_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_LEG_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_LEG_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_LEG_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_LEG_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_LEG_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_LEG_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_LEG_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.PulseBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.PulseBoard, FirmwareDefines.FirmwareBoardGeneration.Gen2, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_PULSE_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_PULSE_B, UpdateService.T_BOOT_TYPES.M_PULSE_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_PULSE_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_PULSE_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_PULSE_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_PULSE_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_PULSE_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_PULSE_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.SpO2LeftArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.SpO2LeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_SPO2_LEFT_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_SPO2_LEFT_B, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_SPO2_LEFT_B_BOOT_RESP);
                _boards[FirmwareDefines.FirmwareBoardType.SpO2RightArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.SpO2RightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_SPO2_RIGHT_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_SPO2_RIGHT_B, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_SPO2_RIGHT_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.NiBPOscLeftArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.NiBPOscLeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_NIBP_OSC_LEFT_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_NIBP_OSC_LEFT_B, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_LEFT_B_BOOT_RESP);
                _boards[FirmwareDefines.FirmwareBoardType.NiBPOscRightArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.NiBPOscRightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_NIBP_OSC_RIGHT_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_NIBP_OSC_RIGHT_B, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_NIBP_OSC_RIGHT_B_BOOT_RESP);
 
                _boards[FirmwareDefines.FirmwareBoardType.ConvulsionLeftArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.ConvulsionLeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_CONVULSION_LEFT_ARM_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_CONVULSION_LEFT_ARM_B, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_CONVULSION_LEFT_ARM_B_BOOT_RESP);
                _boards[FirmwareDefines.FirmwareBoardType.ConvulsionRightArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.ConvulsionRightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_CONVULSION_RIGHT_ARM_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_CONVULSION_RIGHT_ARM_B, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_CONVULSION_RIGHT_ARM_B_BOOT_RESP);

                _boards[FirmwareDefines.FirmwareBoardType.PulseLeftArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.PulseLeftArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_PULSE_LEFT_ARM_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_PULSE_LEFT_ARM_B, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_PULSE_LEFT_ARM_B_BOOT_RESP);
                _boards[FirmwareDefines.FirmwareBoardType.PulseRightArm] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.PulseRightArm, FirmwareDefines.FirmwareBoardGeneration.Gen3, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_PULSE_RIGHT_ARM_B, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_PULSE_RIGHT_ARM_B, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_ERASE_FLASH, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_ERASE_FLASH_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_PULSE_RIGHT_ARM_B_BOOT_RESP);
                _boards[FirmwareDefines.FirmwareBoardType.IVBoard] = new FirmwareBoard(FirmwareDefines.FirmwareBoardType.IVBoard, FirmwareDefines.FirmwareBoardGeneration.Gen1, UpdateService.T_VERSION_TYPES.M_REQ_VERSION_DRUG_EV, UpdateService.T_VERSION_TYPES.M_RESP_VERSION_DRUG_EV, UpdateService.T_BOOT_TYPES.M_IV_B_ENTER_BOOT, UpdateService.T_BOOT_TYPES.M_IV_B_BOOT_RESP, 0, 0, UpdateService.T_BOOT_TYPES.M_IV_B_GET_BOOT_VER, UpdateService.T_BOOT_TYPES.M_IV_B_GET_BOOT_VER_RESP, UpdateService.T_BOOT_TYPES.M_IV_B_PROG_ROW, UpdateService.T_BOOT_TYPES.M_IV_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_IV_B_ENABLE_USER_PROG, UpdateService.T_BOOT_TYPES.M_IV_B_BOOT_RESP, UpdateService.T_BOOT_TYPES.M_IV_B_EXIT_BOOT, UpdateService.T_BOOT_TYPES.M_IV_B_BOOT_RESP);
                
                try
                {
                    // Update service will start up with argument in tests, so dont connect here
                    if (Environment.CommandLine.Contains("-skipBaseboard"))
                    {
                        // The early return also skips the final Disconnect and the post-boot wait,
                        // leaving only the rebuilt table.
                        return;
                    }

                    if (!skipVersionCheck)
                    {
                        UpdateService.Log.Info("Establish connection");
                        Boolean connected = false;
                        try
                        {
                            // If connection fails, wait and retry a few times
                            // With current implementation of the notify call, the NotifyVersion() will block while downloading all metadata
                            // and respond when done. And the Initialize() is called in the end of NotifyVersion() function. 
                            for (int i = 0; i < 3; ++i)
                            {
                                try
                                {
                                    // Each attempt connects on the service port and asks BaseBoard
                                    // for its version, waiting 200 ms; any matching reply counts
                                    // as success. A missing reply or a failed connection
                                    // disconnects and sleeps two seconds. Three failures therefore
                                    // cost six seconds plus the service-port sleep inside each
                                    // Disconnect.
                                    ConnectIfNeeded(m_ServicePort);

                                    FirmwareBoard baseboard = GetBoard(FirmwareDefines.FirmwareBoardType.BaseBoard.ToString());
                                    UpdateService.DataPacket response = null;
                                    try
                                    {
                                        // With requireOneInData false, SendAndWaitForResponse
                                        // throws TimeoutException instead of returning null when
                                        // nothing matches. The empty catch is what turns that
                                        // timeout into the null handled below.
                                        response = SendAndWaitForResponse(1, (byte)baseboard.version_command, 1, (byte)baseboard.version_response, timeoutMs: 200, requireOneInData: false);
                                    }
                                    catch {}

                                    // In case there's a timeout, but we were able to connect without an exception
                                    if (response == null)
                                    {
                                        UpdateService.Log.Info("Failed to read baseboard version, sleep and try again");
                                        Disconnect();
                                        Thread.Sleep(2000);
                                    }
                                    else
                                    {
                                        UpdateService.Log.Info("Got answer");
                                        connected = true;
                                        break;
                                    }
                                }
                                catch
                                {
                                    UpdateService.Log.Info("Failed to connect to baseboard, sleep and try again");
                                    Disconnect();
                                    Thread.Sleep(2000);
                                }
                            }
                        }
                        catch {  }

                        // When exhausting to connect as normal RI, maybe we're stuck in boot loader so try to enter it directly
                        if (!connected)
                        {
                            // Just try finishing the session
                            UpdateService.Log.Info("Finally try to perform BaseBoardEndUpdate");

                            // Each attempt runs BaseBoardEndUpdate, which connects to the
                            // bootloader port, requests REBOOT and waits for the board to come
                            // back; a version reply within 100 ms then ends the loop. An exception
                            // from BaseBoardEndUpdate itself, such as a refused boot-port
                            // connection, is not caught inside this loop. It reaches the outer
                            // catch, which skips the serial and version polling.
                            for (int i = 0; i < 3; ++i)
                            {
                                UpdateService.Log.Info("Failed to connect, try to enter mainboard boot and send boot exit");
                                BaseBoardEndUpdate();
                                ConnectIfNeeded(m_ServicePort);

                                try
                                {
                                    SendAndWaitForResponse(1, (byte)_boards[FirmwareDefines.FirmwareBoardType.BaseBoard].version_command, 1, (byte)_boards[FirmwareDefines.FirmwareBoardType.BaseBoard].version_response, timeoutMs: 100, requireOneInData: false);
                                    break;
                                }
                                catch
                                {
                                    UpdateService.Log.Info("Failed to get version response, try reboot again...");
                                }
                            }
                        }

                        ConnectIfNeeded(m_ServicePort);
                        try
                        {
                            // The serial request is class 6, message 20, and the reply must be
                            // class 6, message 21 within one second. The whole reply data becomes
                            // SimulatorSerial. A timeout lands in the catch, which logs it and
                            // leaves the serial unchanged.
                            UpdateService.DataPacket serialResp = SendAndWaitForResponse(6, 20, 6, 21, timeoutMs: 1000, requireOneInData: false);
                            if (serialResp != null)
                            {
                                SimulatorSerial = Encoding.ASCII.GetString(serialResp.getData);
                                UpdateService.Log.Info("Got simulator serial: " + SimulatorSerial);
                            }
                        }
                        catch
                        {
                            UpdateService.Log.Error("Failed to read serial from baseboard");
                        }

                        UpdateService.Log.Info("Grab versions");
                        // Lists each board that produced something in either pass. It is compared
                        // with the table size at the end only to log an error, so a short list
                        // never stops Initialize.
                        List<FirmwareDefines.FirmwareBoardType> collectedVers = new List<FirmwareDefines.FirmwareBoardType>();
                        // Ask twice, so first time find boot versions that old cards dont answer due to not being in boot
                        for (int runFetchBoot=0; runFetchBoot<2; ++runFetchBoot)
                        {
                            // Pass 0 sends the version request to each board whose version id is
                            // nonzero. Pass 1 asks the boot loader of each board that still has no
                            // application version, entering boot first where the board supports
                            // it. Boards whose application does not answer can still be found this
                            // way.
                            bool isRunFetchBoot = (runFetchBoot == 1);

                            if (isRunFetchBoot)
                            {
                                if (skipVersionCheck)
                                {
                                    UpdateService.Log.Info("Skipping asking for boot versions");
                                    continue;
                                }
                                ConnectIfNeeded(m_ServicePort);
                            }
                            else if (runFetchBoot != 0)
                            {
                                ConnectIfNeeded(m_ServicePort);
                            }

                            // Recomputed on each board iteration from BaseBoard's
                            // software_version, so once BaseBoard answers in pass 0 every later
                            // board sees its version. A string that System.Version cannot parse,
                            // such as a single number, logs an error and keeps the value from the
                            // previous iteration of this pass.
                            System.Version baseboardVersion = null;
                            // Loop over known boards and ask for versions
                            foreach (FirmwareBoard board in _boards.Values)
                            {
                                
                                try
                                {
                                    string baseboardVersionStr = _boards[FirmwareDefines.FirmwareBoardType.BaseBoard].software_version;
                                    if (! String.IsNullOrEmpty(baseboardVersionStr))
                                        baseboardVersion = System.Version.Parse(baseboardVersionStr);
                                }
                                catch { UpdateService.Log.Error("Problem parsing baseboard version"); }

                                try
                                {
                                    // If old baseboard, only allow BaseBoard polling (not polling other cards)
                                    bool isOldBaseboard = baseboardVersion == null || baseboardVersion.Major < 3;
                                    if (isOldBaseboard && board.id != FirmwareDefines.FirmwareBoardType.BaseBoard)
                                    {
                                        UpdateService.Log.Info("Skipping past " + board.id + " since we got old baseboard");
                                        continue;
                                    }
                                    
                                    // Special case, try regular METC list, and then for another card power enter boot and read version from there
                                    // Extra important now with async version polling during startup
                                    // Leg board can detect onboard as soon as it's flipped on and it seems to get an async response, making an extremely timely read fail
                                    // This is especially a problem in a rebooting scenario
                                    if (board.id == FirmwareDefines.FirmwareBoardType.LegBoard)
                                    {
                                        // LegBoard is skipped in both passes once CompressorBoard
                                        // holds an application or boot version, and IVBoard is
                                        // skipped the same way once SpO2RightArm holds one. Both
                                        // checks only take effect when the other board was filled
                                        // in earlier in this pass or in the previous one.
                                        if (!String.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.CompressorBoard].boot_version) || !String.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.CompressorBoard].software_version))
                                        {
                                            UpdateService.Log.Info("Skipping board " + board.id + " since already found compressor board");
                                            continue;
                                        }
                                    }
                                    if (board.id == FirmwareDefines.FirmwareBoardType.IVBoard)
                                    {
                                        if (!String.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.SpO2RightArm].boot_version) || !String.IsNullOrEmpty(_boards[FirmwareDefines.FirmwareBoardType.SpO2RightArm].software_version))
                                        {
                                            UpdateService.Log.Info("Skipping board " + board.id + " since already found SpO2RightArm");
                                            continue;
                                        }
                                    }
                                    if (!isRunFetchBoot && board.version_command != 0)
                                    {
                                        byte[] data = SendAndWaitForResponse(1, (byte)board.version_command, 1, (byte)board.version_response, timeoutMs: 200, requireOneInData: false).getData;
                                        board.hardware_version = data[0].ToString();
                                        // A hardware byte of 10 or less keeps its decimal text, so
                                        // 3 reads "3" while 66 reads "B".
                                        if (data[0] > 10)
                                        {
                                            board.hardware_version = ((char)(data[0])).ToString();
                                        }
                                        if (data.Length >= 6)
                                        {
                                            // Include build number in software
                                            var buildNr = (UInt16)(data[4] << 8);
                                            buildNr += data[5];
                                            board.software_version = data[1].ToString() + "." + data[2].ToString() + "." + data[3].ToString() + "." + buildNr.ToString();
                                            if (data.Length >= 11)
                                            {
                                                buildNr = (UInt16)(data[9] << 8);
                                                buildNr += data[10];
                                                board.boot_version = data[6].ToString() + "." + data[7].ToString() + "." + data[8].ToString() + "." + buildNr.ToString();
                                            }
                                        }

                                        UpdateService.Log.Info("Board " + board.id + " v " + board.hardware_version + " ; " + board.software_version +" (" + board.boot_version + ")");
                                        if (!collectedVers.Contains(board.id))
                                            collectedVers.Add(board.id);
                                    }
                                    
                                    // The boot pass considers a board only if it is not BaseBoard,
                                    // has a nonzero boot-version id, and still has no application
                                    // version after pass 0. Boards that answered pass 0 are never
                                    // put into boot here.
                                    if (isRunFetchBoot && board.id != FirmwareDefines.FirmwareBoardType.BaseBoard && board.bootver_command != 0 && String.IsNullOrEmpty(board.software_version))
                                    {
                                        // Only retry older cards if we have a new baseboard (2+ packetloss because of new stuff are allowed)
                                        if(! isFreshStart && board.gen != FirmwareDefines.FirmwareBoardGeneration.Gen3 && board.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                        {
                                            UpdateService.Log.Info("Skipping " + board.id + " due to second run and old board");
                                            continue;
                                        }

                                        if(board.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                        {
                                            WantWaitAfterwards = true;

                                            // EnterBoot
                                            try
                                            {
                                                // Enter boot needs a reply whose first data byte is
                                                // 1, and Gen3 boards get the short timeout. Only an
                                                // exception, such as the TimeoutException when no
                                                // matching reply arrives, skips the board. A reply
                                                // with another first byte returns null and still
                                                // goes on, after the one-second sleep, to the
                                                // boot-version request.
                                                int timeout = (board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3) ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                                                var response = SendAndWaitForResponse(7, (byte)board.enterboot_command, 7, (byte)board.enterboot_response, timeoutMs: timeout, requireOneInData: true);
                                                Thread.Sleep(1000);
                                            }
                                            catch (Exception ex)
                                            {
                                                UpdateService.Log.Info(ex, "Error on enterboot for board " + board.id);
                                                // Failed, continue to next board
                                                continue;
                                            }
                                        }
                                        
                                        // Ask version again
                                        UpdateService.DataPacket version = null;
                                        try
                                        {
                                            // The wait comes from settings on each board,
                                            // defaulting to 750 ms. The request carries an empty
                                            // data field, not the single zero byte
                                            // SendAndWaitForResponse adds for null data. A timeout
                                            // is logged and leaves version null. Nothing is
                                            // recorded then, but the board is still added to the
                                            // collected list and still told to exit boot.
                                            int bootver_response_timeout = GetConfigInt("bootver_response_timeout", 750);
                                            version = SendAndWaitForResponse(7, (byte)board.bootver_command, 7, (byte)board.bootver_response, timeoutMs: bootver_response_timeout, requireOneInData: false, data: new byte[] { });
                                        
                                            if (version == null)
                                            {
                                                UpdateService.Log.Info("Null packet");
                                            }
                                        }
                                        catch
                                        {
                                            UpdateService.Log.Info("Error asking boot");
                                        }

                                        // Read version received, and ExitBoot
                                        try
                                        {
                                            // Special case, we cant switch to boot mode (old firmware community equipment and prolonged maintenance will not feature FFS boot).
                                            // But it only ever arrives in boot state, so we can always read the version
                                            if (version != null)
                                            {
                                                if (board.id == FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                                {
                                                    // BaseBoardFFS answers with ASCII text, which is
                                                    // trimmed and stored whole as the application
                                                    // version, and hardware is fixed at "0". This board
                                                    // never enters or exits boot here.
                                                    string versionStr = Encoding.ASCII.GetString(version.getData).Trim();
                                                    board.software_version = versionStr;
                                                    board.hardware_version = "0";
                                                    UpdateService.Log.Info("BOOT RESP Board " + board.id + " v " + board.hardware_version + " ; " + board.software_version);
                                                }
                                                else
                                                {
                                                    string vStr = "";
                                                    var d = version.getData;

                                                    byte a1 = (d[0]);
                                                    string v1 = (d[0]).ToString();
                                                    if (a1 > 10) v1 = ((char)a1).ToString();
                                                    
                                                    vStr = "";
                                                    vStr += d[1].ToString();
                                                    vStr += ".";
                                                    vStr += d[2].ToString();
                                                    vStr += ".";
                                                    vStr += d[3].ToString();
                                                    vStr += ".";
                                                    vStr += d[4].ToString("D2");
                                                    vStr += d[5].ToString("D2");
                                                    board.boot_version = vStr;

                                                    if (String.IsNullOrEmpty(board.hardware_version))
                                                        board.hardware_version = v1;
                                                    UpdateService.Log.Info("BOOT RESP Board " + board.id + " v (boot) " + board.boot_version);
                                                }
                                            }

                                            if (!collectedVers.Contains(board.id))
                                                collectedVers.Add(board.id);
                                        }
                                        catch(Exception)
                                        {
                                            UpdateService.Log.Error("Error reading version from board " + board.id);
                                        }

                                        // Every board that reaches this point, except
                                        // BaseBoardFFS, is told to exit boot with a 200 ms wait
                                        // and then gets 1.5 seconds. A failed exit instead waits 2
                                        // seconds for Gen3 boards and 8 seconds for the others
                                        // before the next board.
                                        if (board.id != FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                                        {
                                            try
                                            {
                                                SendAndWaitForResponse(7, (byte)board.exitboot_command, 7, (byte)board.exitboot_response, timeoutMs: 200, requireOneInData: false);
                                                Thread.Sleep(1500);
                                            }
                                            catch
                                            {
                                                Thread.Sleep((board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3) ? 2000 : 8000);
                                                UpdateService.Log.Error("Error exiting boot  (end)");
                                            }
                                        }

                                    }

                                }
                                catch (TimeoutException)
                                {
                                    // Timeouts are only logged. An IO error also reopens the
                                    // service port, so the next board starts on a fresh
                                    // connection. If Connect fails inside that catch, the
                                    // exception is not handled here: it reaches the outer catch
                                    // and ends all polling.
                                    UpdateService.Log.Info("No response from " + board.id + " on (timeout) " + (isRunFetchBoot ? "boot" : "ver"));
                                }
                                catch (IOException)
                                {
                                    UpdateService.Log.Error("No response from " + board.id + " on (iox) " + (isRunFetchBoot ? "boot" : "ver"));

                                    Disconnect();
                                    Connect(m_ServicePort);
                                }
                                catch (Exception ex)
                                {
                                    UpdateService.Log.Error(ex, "Error while getting version for " + board.id);
                                }
                            }
                        }

                        // The table count includes boards skipped on purpose by the old-baseboard
                        // and pairing rules, so this error is logged whenever any board was
                        // skipped.
                        if (collectedVers.Count < _boards.Count)
                        {
                            UpdateService.Log.Error("Unable to get version for all boards");
                        }
                    }
                    else
                    {
                        UpdateService.Log.Info("Skipping asking for versions");
                    }

                }
                catch(Exception ex)
                {
                    UpdateService.Log.Error(ex, "Error while getting baseboard versions");
                }
                
                // Runs after polling whether it succeeded or failed, so no connection stays open
                // once Initialize returns normally. When the last port was the service port,
                // Disconnect also sleeps the configured service_disconnect_sleep.
                Disconnect();

                if (WantWaitAfterwards)
                {
                    System.Threading.Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Connects on the service port if needed, sends class 12, message 2 with empty data, waits
        /// for no reply, then disconnects. It does not take _accessLock. Any error, including a
        /// failed connect, is logged and swallowed.
        /// </summary>
        public void ExitPowersave()
        {
            try
            {
                ConnectIfNeeded(m_ServicePort);
                UpdateService.Log.Info("Exit powersave");
                SendCommand(12, 2);
                Disconnect();
            }
            catch (Exception ex)
            {
                UpdateService.Log.Error(ex, "Error exiting power save");
            }
        }

        /// <summary>
        /// Returns Unknown if _accessLock cannot be taken within one second, so a poll during
        /// Initialize or Install waits at most that long. Otherwise it connects quietly on the main
        /// port and asks for battery status: class 6, message 1, reply class 18, message 39, with a
        /// 12-second wait. ManikinPower AC maps to Connected, NonValid to Unknown, and anything
        /// else to Disconnected. Any error yields Unknown.
        /// </summary>
        public PowerStatusEnum PollIsConnectedToPower()
        {
            // Try to get the lock
            if (!Monitor.TryEnter(_accessLock, new TimeSpan(0, 0, 1)))
            {
                return PowerStatusEnum.Unknown;
            }
            PowerStatusEnum ret = PowerStatusEnum.Unknown;
            try
            {
                // Use multi-use port
                Connect(m_MainPort, true);
                // With ignoreLogging set, Connect does not throw when the connection fails. The
                // state is checked here instead, so an unreachable baseboard gives Unknown without
                // an exception.
                if (UpdateService.BaseboardClient.Instance.isConnected)
                {
                    UpdateService.T_BATTERIES_STAT batteryInfo = UpdateService.T_BATTERIES_STAT.FromData(SendAndWaitForResponse(6, 1, 18, 39, timeoutMs: 12000, requireOneInData: false).getData);
                    batteryInfo.HasReceivedBatteryStatus = true;

                    // Turns out that the robot reports charging = false even though it might still be adding charge
                    // It may still be charging when it reports not charging. There will be 
                    // times when the fast charge have ended, but trickle charge is still active - a night or two.

                    if (batteryInfo.ManikinPower == UpdateService.T_BATTERIES_STAT.ManikinPowerEnum.AC) // Charging
                    {
                        ret = PowerStatusEnum.Connected;
                    }
                    else if (batteryInfo.ManikinPower == UpdateService.T_BATTERIES_STAT.ManikinPowerEnum.NonValid)
                    {
                        ret = PowerStatusEnum.Unknown; ;
                    }
                    else // Not charging
                    {
                        ret = PowerStatusEnum.Disconnected;
                    }
                    
                }
                else
                {
                    UpdateService.Log.Info("Skip polling, since no connection to baseboard");
                }
            }
            catch (Exception e)
            {
                UpdateService.Log.Error(e, "Error when polling for connected to power");
            }

            // The catch above takes every exception from the polling steps, so the quiet
            // disconnect and the lock release run on both success and error paths.
            Disconnect(true);

            Monitor.Exit(_accessLock);
            

            UpdateService.Log.Info("Power connection: " + ret);
            return ret;
        }

        /// <summary>
        /// Implemented for update service status
        /// </summary>
        /// <returns></returns>
        public string GetBaseboardVersion()
        {
            lock (_accessLock)
            {
                ThrowIfCannotAccessBaseboard();
                ConnectIfNeeded(m_ServicePort);
                FirmwareBoard baseboard = GetBoard(FirmwareDefines.FirmwareBoardType.BaseBoard.ToString());
                UpdateService.DataPacket response = null;
                try
                {
                    response = SendAndWaitForResponse(1, (byte)baseboard.version_command, 1, (byte)baseboard.version_response, timeoutMs: 200, requireOneInData: false);
               
                    if (response != null)
                    {
                        string verStr = "";
                        var d = response.getData;

                        byte a1 = (d[0]);
                        verStr = (d[0]).ToString();
                        if (a1 > 10)
                        {
                            baseboard.hardware_version = verStr = ((char)a1).ToString();
                        }
                        if (d.Length >= 6)
                        {
                            // Include build number in software
                            var buildNr = (UInt16)(d[4] << 8);
                            buildNr += d[5];
                            verStr += " / app " + d[1].ToString() + "." + d[2].ToString() + "." + d[3].ToString() + "." + buildNr.ToString();

                            if (d.Length >= 11)
                            {
                                buildNr = (UInt16)(d[9] << 8);
                                buildNr += d[10];
                                verStr += " / boot " + d[6].ToString() + "." + d[7].ToString() + "." + d[8].ToString() + "." + buildNr.ToString();
                            }
                        }

                        return verStr;
                    }
                }
                catch
                {

                }
                return null;
            }
        }
        /// <summary>
        /// Throw exception unless RI is shut down
        /// </summary>
        private void ThrowIfCannotAccessBaseboard()
        {
            // Detect if RI is running -> throw exception. This should not happen around our firmware updates and productions etc
            Process[] riInfo = Process.GetProcessesByName("ri_app");
            if (riInfo.Length > 0)
            {
                throw new UnauthorizedAccessException("Not allowed to contact baseboard if ri_app is running");
            }
        }

       

        /// <summary>
        /// Returns the values of whichever table is current at the time of the call. Because
        /// Initialize assigns a new dictionary, an enumeration taken earlier keeps reading the old
        /// table.
        /// </summary>
        public IEnumerable<FirmwareBoard> FirmwareBoards
        {
            get { return _boards.Values; }
        }

        /// <summary>
        /// Parses idmodule as a FirmwareBoardType name, case-sensitively, and returns that entry.
        /// An unknown name makes Enum.Parse throw ArgumentException, and a valid type missing from
        /// the table throws KeyNotFoundException.
        /// </summary>
        public FirmwareBoard GetBoard(string idmodule)
        {
            return _boards[(FirmwareDefines.FirmwareBoardType)Enum.Parse(typeof(FirmwareDefines.FirmwareBoardType), idmodule)];
        }

        public void Install(ModuleStatusManager statusManager, string idmodule, string payloadpath, FirmwareManifest manifest, Action<int> progressCallback, bool forcedInstall)
        {
            // Reflashes one board and reports 0 to 100 through progressCallback. A missing payload
            // throws FileNotFoundException. Three checks then report 100 and throw an exception
            // carrying one of the ModuleStatusModel skip messages: no current version, same
            // version unless forced, and LegBoard at 2.0.3 unless forced. Callers tell a skip from
            // a failure only by that message.
            lock (_accessLock)
            {
                if (!File.Exists(payloadpath)) throw new FileNotFoundException("Unable to find payload for " + idmodule + " at " + payloadpath);

                if (String.IsNullOrEmpty(statusManager.GetStatus(idmodule).version))
                {
                    UpdateService.Log.Info("Skipped due to no current version on firmware (no app or boot)");
                    if (progressCallback != null)
                        progressCallback(100);
                    throw new Exception(ModuleStatusModel.Error_SkippedNoBootVersion);
                }

                // IsVersionSame compares the stored status version with the manifest version.
                // forcedInstall bypasses this check and the LegBoard check below, but not the
                // empty-version check above.
                if (!forcedInstall && ModuleStatusManager.IsVersionSame(statusManager.GetStatus(idmodule).version, manifest.version))
                {
                    UpdateService.Log.Info("Skipped due to already being the same version");
                    if (progressCallback != null)
                        progressCallback(100);
                    throw new Exception(ModuleStatusModel.Error_SkippedSameVersion);
                }

                if (!forcedInstall)
                {
                    if (idmodule == FirmwareDefines.FirmwareBoardType.LegBoard.ToString() && !String.IsNullOrEmpty(statusManager.GetStatus(idmodule).version))
                    {
                        if (statusManager.GetStatus(idmodule).version == "2.0.3" ||
                            statusManager.GetStatus(idmodule).version == "2.0.3.0")
                        {
                            UpdateService.Log.Info("Skipped due to unable to update");
                            if (progressCallback != null)
                                progressCallback(100);
                            throw new Exception(ModuleStatusModel.Error_SkippedUnableToUpdate);
                        }
                        
                    }
                }

                // GetBoard throws before any connection is made when idmodule is not a known board
                // type name.
                FirmwareBoard board = GetBoard(idmodule);
                
                // Baseboard can enter programming mode on main port, and will never come back if applied to that port
                try
                {
                    // A connection failure is rethrown for every manifest except BaseBoard. For
                    // BaseBoard the install goes on, and its branch below connects to the
                    // bootloader port itself.
                    ConnectIfNeeded(m_ServicePort);
                }
                catch (Exception ex) 
                {
                    if (manifest.identifier != FirmwareDefines.FirmwareBoardType.BaseBoard.ToString())
                        throw ex; //lets try anyway in case of a whitelist server problem or not connected over usb
                }

                // Tells the outer catch whether exit boot should still be sent. The BaseBoard
                // branch sets it after connecting to the boot port. The default branch resets it,
                // sets it once enter boot succeeds, and clears it after a successful exit boot.
                bool go_enterboot = false;
                if (progressCallback != null) progressCallback(0);
                try
                {
                    switch (manifest.updater)
                    {
                        case "BaseBoard":
                            #region BaseBoard
                            try
                            {
                                UpdateService.Log.Info("Enter boot");
                                try // baseboard has already entered boot. It will switch over to boot very fast after ending boot loader exe checksum verification...
                                {
                                    // Enter boot for the baseboard is a class 7 packet with empty
                                    // data, and no reply is awaited. A write error is ignored,
                                    // because the later connection to the boot port decides
                                    // whether the install goes on; that Connect throws if the port
                                    // does not answer.
                                    UpdateService.DataPacket enterboot_packet = new UpdateService.DataPacket(1,0,7, (byte)board.enterboot_command, Encoding.ASCII.GetBytes(""));
                                    UpdateService.BaseboardClient.Instance.WriteToStream(enterboot_packet);
                                }
                                catch
                                {

                                }

                                UpdateService.Log.Info("Restart connection towards boot port");
                                Disconnect();
                                Thread.Sleep(20000); // After baseboard entered even more usb reset is needed
                                Connect(m_BootLoaderPort);
                                go_enterboot = true;
               
                                UpdateService.Log.Info("Prepare for update");
                                FileInfo fi = new FileInfo(payloadpath);
                                long filesize = fi.Length;

                                // Twelve-byte raw header: ASCII UPDATE in bytes 0 to 5, a zero in
                                // byte 6, the file size little-endian in bytes 7 to 10, and a zero
                                // in byte 11. Example: a 70000-byte file (0x00011170) gives 0x70,
                                // 0x11, 0x01, 0x00 in bytes 7 to 10. The reply must be exactly ACK
                                // within one second, or the install fails with TimeoutException.
                                byte[] BaseboardProgCommand = new byte[12];
                                Encoding.ASCII.GetBytes("UPDATE").CopyTo(BaseboardProgCommand, 0);
                                BaseboardProgCommand[6] = 0x00; // flash ID high byte
                                BaseboardProgCommand[7] = (byte)((filesize & 0x000000FF) >> 0); // bit 7-0 of size
                                BaseboardProgCommand[8] = (byte)((filesize & 0x0000FF00) >> 8); // bit 15-8 of size
                                BaseboardProgCommand[9] = (byte)((filesize & 0x00FF0000) >> 16); // bit 23-16 of size
                                BaseboardProgCommand[10] = (byte)((filesize & 0xFF000000) >> 24); // bit 31-24 of size
                                BaseboardProgCommand[11] = 0x00; // File CRC not yet in use - Disabled: should be zero. (The checksum verification step before starting update)
                                UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(BaseboardProgCommand);
                                string response = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000); // ack response in TCP-style
                                if (response != "ACK") throw new TimeoutException("No ACK received from baseboard");

                                UpdateService.Log.Info("Transfer data");
                                // After the header is acknowledged, the whole file goes out in one
                                // raw write. There is no chunking or per-block acknowledgment on
                                // this path; progress comes only from the text the baseboard sends
                                // back.
                                byte[] bytesToSend = File.ReadAllBytes(payloadpath);
                                UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(bytesToSend);

                                UpdateService.Log.Info("Writing to flash");
                                string progress = null;
                                DateTime stTime = DateTime.Now;

                                // errors counts every failed read, for the final log line.
                                // badPackages counts failures since the last good read and ends
                                // the install once it passes 20, so 21 bad reads in a row stop the
                                // transfer.
                                int errors = 0;
                                int badPackages = 0;

                                // Loops until DONE is seen or ten minutes have passed since the
                                // data was sent. Hitting the time limit without DONE does not
                                // throw: control goes on to BaseBoardEndUpdate and
                                // reinitialization as it would after success.
                                do
                                {
                                    try
                                    {
                                        progress = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(timeout: 1000);
                                        // An abort, alone or within a progress list, sets the
                                        // counter to its limit, so the catch below raises it past
                                        // 20 and the install stops at once instead of retrying.
                                        if (progress.Contains("ABORT"))
                                        {
                                            badPackages = 20;
                                            throw new Exception("Failed to write to baseboard flash");
                                        }

                                        if (progress != "DONE")
                                        {
                                            // Progress arrives as semicolon-separated byte counts,
                                            // possibly several per read. Example: "35000;70000"
                                            // for a 70000-byte file reports 50 then 100. A part
                                            // containing DONE ends the loop; an ABORT was handled
                                            // above.
                                            foreach (string part in progress.Split(';'))
                                            {
                                                if (part.Contains("DONE") || part.Contains("ABORT"))
                                                {
                                                    progress = "DONE";
                                                }
                                                else if (part.Length > 0)
                                                {
                                                    int val = 0;
                                                    if (int.TryParse(part, out val))
                                                    {
                                                        if (progressCallback != null) progressCallback(val * 100 / (int)filesize);
                                                    }
                                                    else
                                                    {
                                                        // A part that is neither a number nor a marker
                                                        // counts as one bad read in the catch below, not as
                                                        // an immediate failure.
                                                        throw new Exception("Unkown response: " + progress);
                                                    }
                                                }
                                            }
                                        }
                                        badPackages = 0; //All good again, reset the check
                                    }
                                    catch (Exception ex)
                                    {
                                        UpdateService.Log.Error(ex, "Error writing");
                                        Thread.Sleep(5);

                                        errors++;
                                        badPackages++;
                                        if(badPackages > 20)
                                            throw new Exception("Too many errors while writing");
                                    }

                                } while (((DateTime.Now - stTime).TotalMinutes <= 10.0 && progress != "DONE"));

                                if (errors > 0)
                                {
                                    UpdateService.Log.Info(errors + " errors while writing");
                                }
                                UpdateService.Log.Info("Received progress: " + progress);
                            }
                            catch(Exception ex)
                            {
                                UpdateService.Log.Info(ex, "Ending baseboard due to exception");
                                // A failure anywhere in this branch still asks the boot loader to
                                // reboot before the exception is rethrown. If BaseBoardEndUpdate
                                // throws here, its exception replaces the transfer's.
                                BaseBoardEndUpdate();
                                throw ex;
                            }

                            // After success the baseboard is rebooted. Initialize then runs with
                            // the current address and version polling on, so the table holds the
                            // new versions. The waits around it come from
                            // post_baseboard_install_wait and
                            // post_baseboard_install_initialize_wait, 2 and 3 seconds by default.
                            // Initialize re-enters _accessLock on the same thread, which Monitor
                            // allows.
                            BaseBoardEndUpdate();
                            Thread.Sleep(GetConfigInt("post_baseboard_install_wait", 2000));
                            Initialize(m_IPAdress.ToString(), false);
                            Thread.Sleep(GetConfigInt("post_baseboard_install_initialize_wait", 3000));
                            #endregion
                            break;
                        case "BaseBoardFFS":
                            #region BaseBoardFFS
                            // The payload is unzipped into the service temp folder, and an empty
                            // result counts as failure. The temp folder is deleted after both
                            // success and failure. A delete error is only logged and never
                            // replaces the transfer's own exception.
                            string tempdir = Unzip.UnzipFile(payloadpath, FolderManager.GetTempServiceFolder());
                            try
                            {
                                if (tempdir == string.Empty) throw new Exception("Failed to unzip payload");

                                // Both counters are passed by reference through the recursion. The
                                // outermost call counts all files once, and each finished file
                                // adds one, so progress reaches 100 on the last file.
                                int curFileIndex = 0;
                                int maxFileIndex = 0;
                                SendBaseboardFolder(tempdir, "", ref curFileIndex, ref maxFileIndex, progressCallback);

                                try
                                {
                                    UpdateService.Log.Info("Clean up tmp folder");
                                    UpdateService.WindowsPlatformManager.RecursiveDelete(tempdir, new string[0], true);
                                }
                                catch (Exception ex)
                                {
                                    UpdateService.Log.Error(ex, "Failed to clean up tmp folder");
                                }

                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    UpdateService.Log.Info("Clean up tmp folder");
                                    UpdateService.WindowsPlatformManager.RecursiveDelete(tempdir, new string[0], true);
                                }
                                catch (Exception ex2)
                                {
                                    UpdateService.Log.Error(ex2, "Failed to clean up tmp folder");
                                }
                                throw ex;
                            }
                            #endregion
                            break;
                        default:
                            #region default
                            UpdateService.Log.Info("Load firmware payload");
                            // DevKit fwp-content is a hex file which has to be converted (to binary and rows of bytes chopped up in a specific way)
                            
                            // Load firmware payload
                            iHexConv hex2bin = new iHexConv(payloadpath);

                            // The payload is a list of byte-array rows built from the hex file by
                            // the parser the updater names. STM32Gen1HexParser passes 128 with no
                            // sector split, STM32Gen2HexParser passes 240 with sector split, and
                            // PIC24HexParser uses its own layout. Any other updater throws
                            // NotImplementedException before the board is touched.
                            ArrayList payload = new ArrayList();
                            int rowLength = 240;
                            bool stm32splitBySector = true;
                            switch (manifest.updater)
                            {
                                case "STM32Gen1HexParser": payload = hex2bin.makeSTM32rows(128, false); break;
                                case "PIC24HexParser": payload = hex2bin.makePIC24Hrows(); break;
                                case "STM32Gen2HexParser": payload = hex2bin.makeSTM32rows((UInt16)rowLength, stm32splitBySector); break;

                                default: throw new NotImplementedException("Unknown format : " + manifest.updater);
                            }
                            // The CRC comes from the parsed hex data, not from the rows as sent.
                            // It goes out big-endian with enable user program: 0xABCD is sent as
                            // 0xAB, then 0xCD.
                            UInt16 fwCRC = hex2bin.getCRC(); // Calculate CRC before continuing

                            // Progress calcs
                            int prgUpdateMaximum = payload.Count + 2;
                            int prgUpdateValue = 0;
                            prgUpdateValue++;
                            statusManager.UpdateStatus(idmodule, (status) => {
                                status.action_progress_percent = (prgUpdateValue * 100) / prgUpdateMaximum;
                            });

                            // Start update!
                            UpdateService.Log.Info("Enter boot");
                            go_enterboot = false;
                            // With maximumRetries at 1 the loop makes exactly one attempt. A
                            // refused or missing enter-boot reply therefore goes straight to the
                            // failure below.
                            int maximumRetries = 1;
                            for (int retryCounter = 0; retryCounter < maximumRetries; retryCounter++)
                            {

                                try
                                {
                                    // EnterBoot
                                    int timeout = (board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3) ? enterboot_newcard_timeout : enterboot_oldcard_timeout; 
                                    //  new cards = 250ms here was hacked in to make it work better. Firmware team have approved lowering value from original value [250 ms] to maybe around 70ms if you do it immediately (and it will give quite nice results probably). Do NOT change the value above 250 ms 
                                    if (SendAndWaitForResponse(7, (byte)board.enterboot_command, 7, (byte)board.enterboot_response, timeoutMs: timeout, requireOneInData: true) != null) // enter_boot_in_progress == 1
                                    {
                                        go_enterboot = true;
                                        break;
                                    }
                                    else
                                    {
                                        UpdateService.Log.Info("Entering boot was denied");
                                        throw new Exception("Entering boot was denied");
                                    }
                                }
                                catch
                                {
                                    if (retryCounter + 1 < maximumRetries)
                                    {
                                        UpdateService.Log.Info("Retry entering boot");
                                        Thread.Sleep(100);
                                    }
                                }
                            }

                            // Failure here disconnects, waits five seconds and throws
                            // TimeoutException. go_enterboot is false at this point, so the outer
                            // catch sends no exit boot.
                            if (!go_enterboot)
                            {
                                Disconnect(); // Cant exit boot without going back to baseboard?
                                Thread.Sleep(5000);
                                throw new TimeoutException("Timeout while entering boot");
                            }
                            
                            // STM32: Time for flash erasing... Just wait instead of requesting progress.
                            // PIC24: Time for validation of boot. Checked after programming in Legacy dev kit so apparently needed here in simulator.
                            switch (board.gen)
                            {
                                case FirmwareDefines.FirmwareBoardGeneration.Gen1:
                                    Thread.Sleep(5000);
                                    break;
                                case FirmwareDefines.FirmwareBoardGeneration.Gen2:
                                    Thread.Sleep(5000);
                                    break;
                                case FirmwareDefines.FirmwareBoardGeneration.Gen3:
                                    Thread.Sleep(1500);
                                    break;
                            }

                            // Only Gen3 boards get an erase step. The reply's first two data bytes
                            // are a big-endian wait in milliseconds, and 50 ms is added. Example:
                            // 0x01, 0xF4 gives 500, so the sleep is 550 ms. A reply with fewer
                            // than two bytes fails the install.
                            if (board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3)
                            {
                                UpdateService.Log.Info("Erase flash");
                                // EraseFlash
                                UpdateService.DataPacket response2 = SendAndWaitForResponse(7, (byte)board.eraseflash_command, 7, (byte)board.eraseflash_response, timeoutMs: 500, requireOneInData: false);
                                if (response2 == null)
                                {
                                    throw new Exception("Erase flash denied");
                                }
                                else
                                {
                                    if (response2.getData.Length < 2)
                                        throw new Exception("Node board failed to erase flash (no data in response)!");
                                    int sleepTime = (response2.getData[0] << 8) + response2.getData[1];
                                    UpdateService.Log.Info("Erasure sleep time gotten: " + (int)(response2.getData[0]) + ";" + (int)(response2.getData[1]) + " => " + sleepTime + " ms");
                                    Thread.Sleep(sleepTime + 50);
                                }
                            }
                            
                            // Get boot version, not used but good to know before binary reprogram
                            UpdateService.Log.Info("Get boot version");
                            prgUpdateValue++;
                            statusManager.UpdateStatus(idmodule, (status) => {
                                status.action_progress_percent = (prgUpdateValue * 100) / prgUpdateMaximum;
                            });
                            // The boot-version reply must arrive within 500 ms. Its text only goes
                            // to the log, but a timeout here still aborts the install, and the
                            // outer catch then sends exit boot.
                            UpdateService.DataPacket bootver = SendAndWaitForResponse(7, (byte)board.bootver_command, 7, (byte)board.bootver_response, timeoutMs: 500, requireOneInData: false);
                            if (bootver == null) throw new Exception("Reading boot version denied");
                            string v = ParseBootVersion(bootver.getData);
                            UpdateService.Log.Info("Boot version received: " + v);
                            
                            // Program rows
                            UpdateService.Log.Info("Program rows");
                            int maxRetry = 3; // A row should normally take about 20 ms, so this should not be a great deal
                            int rowNr = -1;
                            // Rows go out in payload order, each as the data of a program-row
                            // request, and each needs a reply with first byte 1 within 500 ms.
                            // Each row gets up to three attempts. A row that never succeeds throws
                            // TimeoutException, which the outer catch answers with exit boot. No
                            // address is added here, so the parser's row layout is exactly what
                            // the board receives.
                            foreach (byte[] row in payload)
                            {
                                rowNr++;
                                prgUpdateValue++;
                                statusManager.UpdateStatus(idmodule, (status) => {
                                    status.action_progress_percent = (prgUpdateValue * 100) / prgUpdateMaximum;
                                });
                                UpdateService.Log.Info("Send row " + rowNr);
                                bool rowSuccess = false;
                                for(int retry = 0; retry < maxRetry; retry++)
                                {
                                    try
                                    {
                                        if(SendAndWaitForResponse(7, (byte)board.progrow_command, 7, (byte)board.progrow_response, timeoutMs: 500, requireOneInData: true, data: row) != null)
                                        {
                                            rowSuccess = true;
                                            break;
                                        }
                                        else
                                        {
                                            UpdateService.Log.Info("Sending row was denied");
                                            throw new Exception("Programming of row was denied");
                                        }
                                    }
                                    catch
                                    {
                                        UpdateService.Log.Info("Retry sending row");
                                    }
                                }
                                if (!rowSuccess)
                                    throw new TimeoutException("Timeout while writing row");

                                // Reports the share of rows finished before this one, so with 50
                                // rows the callback sees 0, 2, up to 98. The final 100 comes at
                                // the end of the method.
                                if (progressCallback != null)
                                    progressCallback((rowNr * 100) / payload.Count);

                            }
                            
                            // Enable user prog (fixes up memory pages and other stuff). Also validates download + calculates checksum
                            UpdateService.Log.Info("Enable user prog");
                            byte[] withData = new byte[2];
                            withData[0] = System.Convert.ToByte(fwCRC >> 8);
                            withData[1] = System.Convert.ToByte(fwCRC & 0x00ff);
                            
                            // The board must answer enable user program with first byte 1 within
                            // one second. A refusal or a timeout throws, and the outer catch then
                            // sends exit boot.
                            if (SendAndWaitForResponse(7, (byte)board.enableuserprog_command, 7, (byte)board.enableuserprog_response, timeoutMs: 1000, requireOneInData: true, data: withData) == null)
                            {
                                throw new TimeoutException("Timeout while entering user prog");
                            }

                            // Needed for old firmware at least
                            Thread.Sleep(500);
                            
                            // Exit boot uses the same generation-based timeout as enter boot.
                            // go_enterboot is cleared only after a positive reply, so a failed
                            // exit is sent once more by the outer catch before the exception is
                            // rethrown.
                            if (go_enterboot)
                            {
                                // ExitBoot
                                UpdateService.Log.Info("Exit boot");
                                int timeout = (board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3) ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                                if (SendAndWaitForResponse(7, (byte)board.exitboot_command, 7, (byte)board.exitboot_response, timeoutMs: timeout, requireOneInData: true) == null)
                                {
                                    throw new TimeoutException("Timeout while exiting boot");
                                }
                                go_enterboot = false;
                            }
                            #endregion
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // On any failure, if go_enterboot is still set, exit boot is sent once more
                    // and any error from it is swallowed. Progress is then reported as 100 and the
                    // original exception rethrown. For the BaseBoard updater this exit packet is
                    // also attempted, after that branch's own BaseBoardEndUpdate has run.
                    try
                    {
                        UpdateService.Log.Error(ex, "Error");
                        if (go_enterboot)
                        {
                            UpdateService.Log.Info("Exit boot");
                            int timeout = (board.gen == FirmwareDefines.FirmwareBoardGeneration.Gen3) ? enterboot_newcard_timeout : enterboot_oldcard_timeout;
                            SendAndWaitForResponse(7, (byte)board.exitboot_command, 7, (byte)board.exitboot_response, timeoutMs: timeout, requireOneInData: true);
                            go_enterboot = false;
                        }
                    }
                    catch { }
                    if (progressCallback != null) progressCallback(100);
                    throw ex;
                }

                if (progressCallback != null) progressCallback(100);
            } // lock
        }


        /// <summary>
        /// Builds a packet from the given class and message ids, writes it on the current
        /// connection and hands off to WaitForResponse for the reply. Null data becomes one zero
        /// byte; pass an empty array to send no data. The method never connects, so callers must
        /// call Connect or ConnectIfNeeded first.
        /// </summary>
        private UpdateService.DataPacket SendAndWaitForResponse(byte classIdRequest, byte msgIdRequest, byte classIdResponse, byte msgIdResponse, int timeoutMs, bool requireOneInData, byte[] data = null)
        {
            if (data == null) data = new byte[1];
            UpdateService.DataPacket request = new UpdateService.DataPacket(1, 0, classIdRequest, msgIdRequest, data);
            DateTime tnow = DateTime.Now;
            TimeSpan timeout = new TimeSpan(0, 0, 0, 0, timeoutMs);
            
            UpdateService.BaseboardClient.Instance.WriteToStream(request);

            return WaitForResponse(classIdResponse, msgIdResponse, timeoutMs, requireOneInData);
        }

        /// <summary>
        /// Makes up to ten polling attempts. It sleeps a tenth of the timeout when the client is
        /// disconnected or has no data, and otherwise reads all pending packets. The first packet
        /// with a matching class and message id decides the result; msgId 0 matches any message.
        /// That packet is returned, but when requireOneInData is set and its data is empty or does
        /// not start with 1, null is returned. Other packets in the batch are dropped. Running out
        /// of attempts or time throws TimeoutException. Example: 200 ms gives sleeps of 20 ms.
        /// </summary>
        private UpdateService.DataPacket WaitForResponse(byte classId, byte msgId, int timeoutMs, bool requireOneInData)
        {
            DateTime t1 = DateTime.Now;

            // Retry 10 times inside the timeout
            for (int i = 0; i < 10; ++i)
            {
                try
                {
                    if (!UpdateService.BaseboardClient.Instance.isConnected)
                    {
                        UpdateService.Log.Info("No connection here...");
                        Thread.Sleep(timeoutMs / 10);
                        continue;
                    }

                    if (!UpdateService.BaseboardClient.Instance.DataAvailable)
                    {
                        Thread.Sleep(timeoutMs / 10);
                        continue;
                    }

                    var received = new List<UpdateService.DataPacket>();
                    UpdateService.BaseboardClient.Instance.ReadMultipleFromStream(timeoutMs, ref received);
                    foreach (var resp in received)
                    {
                        if(resp.getClassId == classId)
                        {
                            if(resp.getMsgId == msgId || msgId == 0)
                            {
                                byte[] respData = resp.getData;
                                // requireOneInData turns a negative reply into null at once
                                // instead of waiting for another reply. The install steps treat
                                // that null as a refusal.
                                if (!requireOneInData || (respData != null && respData.Length > 0 && respData[0] == 1))
                                {
                                    return resp;
                                }
                                else
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }
                catch (System.IO.IOException iox)
                {
                    // IO errors and other exceptions are both logged with the elapsed time. While
                    // time remains, each is retried after sleeping a tenth of the timeout.
                    UpdateService.Log.Error(iox, "IOError in com, time passed: " + (int)((DateTime.Now - t1).TotalMilliseconds) + " ms");
                    if ((DateTime.Now - t1).TotalMilliseconds > timeoutMs)
                        break;
                    else
                        Thread.Sleep(timeoutMs / 10);
                    {
                        if (iox.TargetSite != null)
                        {
                            UpdateService.Log.Info("TargetSite\t:" + iox.TargetSite);
                        }
                        if (iox.HelpLink != null)
                        {
                            UpdateService.Log.Info("HelpLink\t:" + iox.HelpLink);
                        }
                        if (iox.InnerException != null)
                        {
                            UpdateService.Log.Info("InnerException\t:" + iox.InnerException);
                        }
                        if (iox.Message != null)
                        {
                            UpdateService.Log.Info("Message\t:" + iox.Message);
                        }
                        if (iox.Source != null)
                        {
                            UpdateService.Log.Info("Source\t:" + iox.Source);
                        }
                        if (iox.StackTrace != null)
                        {
                            UpdateService.Log.Info("StackTrace\t:" + iox.StackTrace);
                        }
                        if (iox.Data != null)
                        {
                            UpdateService.Log.Info("Data\t:" + iox.Data);
                        }
                        UpdateService.Log.Info("Connected: " + (UpdateService.BaseboardClient.Instance.isConnected));
                    }


                }
                catch (Exception ex)
                {
                    UpdateService.Log.Error(ex, "Error in com, time passed: " + (int)((DateTime.Now - t1).TotalMilliseconds) + " ms");
                    if ((DateTime.Now - t1).TotalMilliseconds > timeoutMs)
                        break;
                    else
                        Thread.Sleep(timeoutMs / 10);
                }

                if ((DateTime.Now - t1).TotalMilliseconds > timeoutMs)
                    break;
            }

            UpdateService.Log.Info((int)((DateTime.Now - t1).TotalMilliseconds) + " ms passed");
            throw new TimeoutException("Timed out waiting for response, ");
        }


        /// <summary>
        /// Formats a boot-version reply for the log: hardware, a colon, then the boot version with
        /// its build written as two two-digit fields. Example: {66, 1, 2, 3, 1, 44} gives
        /// "B:1.2.3.0144". A reply shorter than six bytes gives only the hardware part, so {3}
        /// gives "3", and an empty reply throws.
        /// </summary>
        private string ParseBootVersion(byte[] Data)
        {
            string parsedStr;
            byte a1 = (Data[0]);
            string v1 = (Data[0]).ToString();
            if (a1 > 10)
                v1 = ((char)a1).ToString();
            parsedStr = v1;
            if (Data.Length >= 6)
            {
                parsedStr += ":";
                parsedStr += Data[1].ToString();
                parsedStr += ".";
                parsedStr += Data[2].ToString();
                parsedStr += ".";
                parsedStr += Data[3].ToString();
                parsedStr += ".";
                parsedStr += Data[4].ToString("D2");
                parsedStr += Data[5].ToString("D2");
            }

            return parsedStr;
        }

        /// <summary>
        /// Sends each subfolder first, then the files of src itself, so nested files go out before
        /// their parent's files. Target names join folder names under tgt with Path.Combine and get
        /// a leading backslash: app.bin in subfolder fw becomes \fw\app.bin on Windows. Each file
        /// takes four steps: name, size, data chunks, CRC. Every reply must have message id 4 and a
        /// first data character of 1.
        /// </summary>
        private void SendBaseboardFolder(string src, string tgt, ref int curFileIndex, ref int maxFileIndex, Action<int> progressCallback)
        {
            UpdateService.Log.Info("SendBaseboard folder " + src + " to " + tgt);

            // Calc
            if (maxFileIndex == 0)
            {
                // Counted once, on the outermost call, across all subfolders, and shared by
                // reference, so every level divides by the same total. A tree with no files leaves
                // it zero; no file ever completes, so no progress is reported.
                maxFileIndex = Directory.GetFiles(src, "*", System.IO.SearchOption.AllDirectories).Count();
            }

            foreach (string dir in Directory.GetDirectories(src))
            {
                string dirName = Path.GetFileName(dir);
                string wantedDirName = (tgt == "") ? dirName : Path.Combine(tgt, dirName);
                SendBaseboardFolder(dir, wantedDirName, ref curFileIndex, ref maxFileIndex, progressCallback);
            }

            foreach (string file in Directory.GetFiles(src))
            {
                string filename = Path.GetFileName(file);
                string wantedName = (tgt == "") ? filename : Path.Combine(tgt, filename);
                if (!wantedName.StartsWith("\\"))
                    wantedName = "\\" + wantedName;
                UpdateService.Log.Info("Init file transfer for " + filename);

                // The name packet carries the target path as ASCII. ReadResponse may hand back a
                // packet of another class after its read attempts, and the message id check then
                // rejects it.
                UpdateService.DataPacket filepkt = new UpdateService.DataPacket(1,0, 23, 1, Encoding.ASCII.GetBytes(wantedName));
                UpdateService.BaseboardClient.Instance.WriteToStream(filepkt);
                ReadResponse(UpdateService.T_SIGNAL.C_FILE_TRANSFER, ref filepkt);
                if (filepkt.getMsgId != 4 || Encoding.ASCII.GetString(filepkt.getData)[0] != 1)
                {
                    
                    throw new Exception("Failed to initialize file transfer");
                }

                // Tell how big file is
                FileInfo fi = new FileInfo(file);
                long filesize = fi.Length;
                UpdateService.Log.Info("Set size: " + filesize);
                // The size goes out big-endian in four bytes, the reverse of the raw UPDATE header
                // on the BaseBoard path. Example: 70000 bytes (0x00011170) is sent as 0x00, 0x01,
                // 0x11, 0x70.
                byte[] fSize = new byte[4];
                fSize[0] = (byte)((filesize & 0xff000000) >> 24);
                fSize[1] = (byte)((filesize & 0x00ff0000) >> 16);
                fSize[2] = (byte)((filesize & 0x0000ff00) >> 8);
                fSize[3] = (byte)((filesize & 0x000000ff) >> 0);
                filepkt = new UpdateService.DataPacket(1, 0, 23, 5, fSize);
                UpdateService.BaseboardClient.Instance.WriteToStream(filepkt);
                ReadResponse(UpdateService.T_SIGNAL.C_FILE_TRANSFER, ref filepkt);
                if (filepkt.getMsgId != 4 || Encoding.ASCII.GetString(filepkt.getData)[0] != 1)
                {
                    throw new Exception("Failed to initialize file size");
                }

                // Read file
                byte[] inputFileBytes = File.ReadAllBytes(file);

                UpdateService.Log.Info("Send data");
                long byteIndex = 0;
                // Each chunk holds at most 65520 bytes and must be acknowledged before the next is
                // built. Example: a 150000-byte file goes out as 65520, 65520 and 18960 bytes. An
                // empty file sends no data packets and goes straight to the CRC step.
                const int MAXBYTESPERROW = 65536 - 16; // DP client has 65535 size, leave room for the dp header
                while (byteIndex < filesize)
                {
                    long bytesLeft = filesize - byteIndex;
                    int nextBytesPerRow = MAXBYTESPERROW;
                    if (bytesLeft < MAXBYTESPERROW)
                    {
                        nextBytesPerRow = (int)bytesLeft;
                    }
                    byte[] nextRow = new byte[nextBytesPerRow];
                    Array.Copy(inputFileBytes, byteIndex, nextRow, 0, nextBytesPerRow);

                    filepkt = new UpdateService.DataPacket(1, 0, 23, 2, nextRow);
                    UpdateService.BaseboardClient.Instance.WriteToStream(filepkt);
                    ReadResponse(UpdateService.T_SIGNAL.C_FILE_TRANSFER, ref filepkt);
                    if (filepkt == null || filepkt.getMsgId != 4 || Encoding.ASCII.GetString(filepkt.getData)[0] != 1)
                    {
                        throw new Exception("Failed to send file data to baseboard");
                    }

                    byteIndex += nextBytesPerRow;
                }

                UpdateService.Log.Info("Bytes sent: " + byteIndex);

                // Verify CRC. This will also call "FlashCpyFromUsb", which will copy from /dev/ServiceFS to /dev/M25P64 flash.
                // It will also relaunch /sbin/init to reopen /dev/ServiceFS for future file transfers
                UpdateService.Log.Info("Verify CRC");
                byte[] inputFileBytes_sbyte = inputFileBytes;

                // CalculateCRC covers the whole file as read, and the result goes out big-endian
                // in two bytes. A null reply and a negative reply fail with different messages.
                CalculateCRC testCRC = new CalculateCRC();
                UInt16 fwCRC = testCRC.CalcCRC(inputFileBytes_sbyte);

                fSize = new byte[2];
                fSize[0] = (byte)(fwCRC >> 8);
                fSize[1] = (byte)(fwCRC & 0xff);
                filepkt = new UpdateService.DataPacket(1, 0, 23, 3, fSize);
                UpdateService.BaseboardClient.Instance.WriteToStream(filepkt);
                ReadResponse(UpdateService.T_SIGNAL.C_FILE_TRANSFER, ref filepkt);
                if (filepkt == null || filepkt.getMsgId != 4 || Encoding.ASCII.GetString(filepkt.getData)[0] != 1)
                {
                    if (filepkt == null)
                    {
                        throw new Exception("No response from FILE_TO_BASE_B_RESP");
                    }
                    else
                    {
                        throw new Exception("CRC verification failure");
                    }
                }
                ///////////////////////////////////////
                // Done
                ///////////////////////////////////////

                // Update progress
                curFileIndex++;
                // Progress after each file is the share of all files finished; the third of eight
                // files reports 3 * 100 / 8 = 37.
                if (progressCallback != null)
                    progressCallback((100 * (curFileIndex)) / maxFileIndex);
            }
        }

        /// <summary>
        /// Makes up to five reads, each with a 30-second timeout, and stops at the first packet
        /// whose class equals classID. Read errors are logged and count as attempts. If no class
        /// match arrives, the caller gets whatever the last read left in pDataPacket and must check
        /// the message id itself.
        /// </summary>
        private void ReadResponse(UpdateService.T_SIGNAL classID, ref UpdateService.DataPacket pDataPacket) //modifies pDataPacket in place
        {
            int counter = 0;
            // Retry 4 times if restart event from node card gets in the way of response
            do
            {
                try
                {
                    UpdateService.BaseboardClient.Instance.ReadFromStream(timeout: 30000, pDataPacket: ref pDataPacket);
                }
                catch (Exception ex)
                {
                    UpdateService.Log.Error(ex, "Error reading the baseboard's response");
                }
                if (pDataPacket != null && pDataPacket.getClassId == (UInt16)classID)
                {
                    break;
                }
            } while (++counter < 5);
        }

        /// <summary>
        /// Connects on the given port and reports success as a bool instead of throwing. When no
        /// address has been set yet, a fixed default is used. The connection is left open.
        /// </summary>
        public bool DebugConnection(int port)
        {
            try
            {
                if (m_IPAdress == null)
                {
                    m_IPAdress = IPAddress.Parse("192.168.168.1");
                }
                Connect(port);
                return true;
            }
            catch { return false;  }
        }

        /// <summary>
        /// Writes the string as ASCII bytes straight to the current connection, with no packet
        /// framing and no reply read. The caller must connect first.
        /// </summary>
        public void SendRaw(string data)
        {
            UpdateService.Log.Info("Send raw: " + data);
            UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// Sends a packet with the given class and message ids and empty data, and does not wait
        /// for a reply. ExitPowersave uses it.
        /// </summary>
        public void SendCommand(byte classId, byte msgId)
        {
            UpdateService.Log.Info("Send command: " + classId + "," + msgId);
            UpdateService.DataPacket toSend = new UpdateService.DataPacket(1, 0, classId, msgId, new byte[] { });
            UpdateService.BaseboardClient.Instance.WriteToStream(toSend);
        }

        /// <summary>
        /// Logs every raw read from the current connection, passing a one-second timeout to each
        /// read. Exceptions are logged and the loop goes on, so this call never returns.
        /// </summary>
        public void DebugRead()
        {
            while (true)
            {
                try
                {
                    UpdateService.Log.Info("Data: " + UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(1000));
                }
                catch (Exception e)
                {
                    UpdateService.Log.Info(e.ToString());
                }
            }
        }

        /// <summary>
        /// Send RESET service command. This is not kill baseboard, but a software forced reboot command. Parent power keeps running
        /// </summary>
        public void RebootBaseboard()
        {
            // Sends class 7, message 45 with empty data on the service port under _accessLock. It
            // neither waits for a reply nor disconnects, so the service connection stays open.
            lock (_accessLock)
            {
                ConnectIfNeeded(m_ServicePort);
                UpdateService.DataPacket enterboot_packet = new UpdateService.DataPacket(1, 0, 7, 45, Encoding.ASCII.GetBytes(""));
                UpdateService.BaseboardClient.Instance.WriteToStream(enterboot_packet);
            }
        }

        /// <summary>
        /// Closes the shared client's connection. When the client's port is the service port, it
        /// then sleeps service_disconnect_sleep milliseconds, 8000 by default. Initialize,
        /// BaseBoardEndUpdate and the retry loops call this often, and that sleep is added on each
        /// such call. Every error is swallowed.
        /// </summary>
        public void Disconnect(bool ignoreLogging = false)
        {
            try
            {
                if (!ignoreLogging)
                    UpdateService.Log.Info("Disconnect from baseboard");
                UpdateService.BaseboardClient.Instance.Disconnect();

                if (UpdateService.BaseboardClient.Instance.Port == m_ServicePort)
                {
                    // Disconnecting from service mode - sleep a bit to ensure handling of service mode proceeds as normal
                    UpdateService.Log.Info("Was last in service port, so sleep a bit");
                    System.Threading.Thread.Sleep(GetConfigInt("service_disconnect_sleep", 8000));
                }
            }
            catch { }
        }
        /// <summary>
        /// Connects to the configured address on port. A failure throws TimeoutException only when
        /// logging is on. With ignoreLogging set, failure is silent and the caller must check
        /// isConnected, as PollIsConnectedToPower does.
        /// </summary>
        private void Connect(int port, bool ignoreLogging = false)
        {
            if(!ignoreLogging)
                UpdateService.Log.Info("Connect to baseboard on port " + port);
            if (!UpdateService.BaseboardClient.Instance.MakeConnection(m_IPAdress, port) && !ignoreLogging)
            {
                UpdateService.Log.Info("Failed to connect");
                throw new TimeoutException("Unable to connect to baseboard");
            }
        }

        /// <summary>
        /// Keeps an existing connection only when it is on the same port. A connection on another
        /// port is closed first, which triggers the service-port sleep when that port was the
        /// service port. A failed connect throws through Connect.
        /// </summary>
        public void ConnectIfNeeded(int port)
        {
            UpdateService.Log.Info("Connect if needed to " + port);
            if(UpdateService.BaseboardClient.Instance.Port != port && UpdateService.BaseboardClient.Instance.isConnected)
            {
                UpdateService.Log.Info("Port differs, so disconnect");
                Disconnect();
            }
            if (!UpdateService.BaseboardClient.Instance.isConnected)
            {
                Connect(port);
            }
            else
                UpdateService.Log.Info("Already connected to port");
        }


        public void BaseBoardEndUpdate()
        {
            // Steps: connect to the bootloader port, drain up to one second of stale input, send
            // raw REBOOT and require ACK after trimming. Then disconnect, wait 30 seconds, and try
            // the service port up to five times, five seconds apart, before a final disconnect. A
            // failed boot-port connect or a missing ACK throws; failing all five reconnects does
            // not.
            Disconnect();
            Connect(m_BootLoaderPort); // Will connect to whatever is on boot port at the moment - may only connect to boot loader after reboot command, but may also connect to bootloader after improper update which stopped in the middle

            UpdateService.Log.Info("Request baseboard reboot");
            try
            {
                UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(timeout: 1000); // Clear input buffer (if any left of old messages). Crashes in bootloader if we havent done this
            }
            catch {  }


            UpdateService.BaseboardClient.Instance.WriteRawTCPToStream(Encoding.ASCII.GetBytes("REBOOT"));
        
            string response = UpdateService.BaseboardClient.Instance.ReadRawTCPFromStream(timeout: 1000); // ack response
            if (response == null || response.Trim() != "ACK") throw new Exception("Did not receive 'ACK' from reboot command");
            Disconnect();
            Thread.Sleep(30000); // Give baseboard time to reset before trying to connect again

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Connect(m_ServicePort); // Connect to main firmware port

                    Thread.Sleep(1000); // after reboot, libhid takes about 0.5s + some more time for base board init. Without this we may get "unable to find hiqid mode interface"
                    UpdateService.Log.Info("Baseboard up and available again");
                }
                catch
                {
                    UpdateService.Log.Info("Still not able to reconnect to baseboard");
                    try
                    {
                        Disconnect();
                    }
                    catch { }
                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }
            Disconnect();
        }

        /// <summary>
        /// Reads an integer app setting. A missing key or a value int.Parse rejects returns
        /// defaultValue. Settings are read on each call, so values fetched inside methods, such as
        /// bootver_response_timeout, are read again on every use.
        /// </summary>
        public static int GetConfigInt(string key, int defaultValue)
        {
            try
            {
                return int.Parse(ConfigurationManager.AppSettings.Get(key));
            }
            catch { return defaultValue; }
        }
    }
}
