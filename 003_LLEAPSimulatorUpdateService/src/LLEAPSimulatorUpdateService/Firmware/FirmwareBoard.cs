using LLEAPSimulatorUpdateService.Firmware;
using System;

namespace LLEAPSimulatorUpdateService.Firmware
{
    /// <summary>
    /// A Firmware recognized board
    /// </summary>
    public class FirmwareBoard
    {
        /// <summary>
        /// Identification in 2 bytes
        /// </summary>
        public FirmwareDefines.FirmwareBoardType id { get; set; }

        /// <summary>
        /// Hardware Generation
        /// </summary>
        public FirmwareDefines.FirmwareBoardGeneration gen { get; set; }

        /// <summary>
        /// Hardware Version String
        /// </summary>
        public string hardware_version { get; set; }
        
        /// <summary>
        /// Firmware Version String
        /// </summary>
        public string software_version { get; set; }

        /// <summary>
        /// Boot Version String
        /// </summary>
        public string boot_version { get; set; }

        /// <summary>
        /// Request to get the version
        /// </summary>
        public UpdateService.T_VERSION_TYPES version_command { get; set; }

        /// <summary>
        /// Response to get the version
        /// </summary>
        public UpdateService.T_VERSION_TYPES version_response { get; set; }

        /// <summary>
        /// Request to enter boot
        /// </summary>
        public UpdateService.T_BOOT_TYPES enterboot_command { get; set; }

        /// <summary>
        /// Response to enter boot
        /// </summary>
        public UpdateService.T_BOOT_TYPES enterboot_response { get; set; }

        /// <summary>
        /// Request to erase flash
        /// </summary>
        public UpdateService.T_BOOT_TYPES eraseflash_command { get; set; }

        /// <summary>
        /// Response to erase flash
        /// </summary>
        public UpdateService.T_BOOT_TYPES eraseflash_response { get; set; }

        /// <summary>
        /// Request to get boot version
        /// </summary>
        public UpdateService.T_BOOT_TYPES bootver_command { get; set; }

        /// <summary>
        /// Response to get boot version
        /// </summary>
        public UpdateService.T_BOOT_TYPES bootver_response { get; set; }

        /// <summary>
        /// Request to program row
        /// </summary>
        public UpdateService.T_BOOT_TYPES progrow_command { get; set; }

        /// <summary>
        /// Response to program row
        /// </summary>
        public UpdateService.T_BOOT_TYPES progrow_response { get; set; }

        /// <summary>
        /// Request to enable User Program
        /// </summary>
        public UpdateService.T_BOOT_TYPES enableuserprog_command { get; set; }

        /// <summary>
        /// Response to enable User Program
        /// </summary>
        public UpdateService.T_BOOT_TYPES enableuserprog_response { get; set; }

        /// <summary>
        /// Request to exit boot
        /// </summary>
        public UpdateService.T_BOOT_TYPES exitboot_command { get; set; }

        /// <summary>
        /// Response to exit boot
        /// </summary>
        public UpdateService.T_BOOT_TYPES exitboot_response { get; set; }

        /// <summary>
        /// default constructor
        /// </summary>
        public FirmwareBoard() { }

        /// <summary>
        /// constructor with all values
        /// </summary>
        /// <param name="anID"></param>
        /// <param name="aGeneration"></param>
        /// <param name="aVersionCommand"></param>
        /// <param name="aVersionResponse"></param>
        /// <param name="anEnterBootCommand"></param>
        /// <param name="anEnterBootResponse"></param>
        /// <param name="anEraseFlashCommand"></param>
        /// <param name="anEraseFlashResponse"></param>
        /// <param name="anBootverCommand"></param>
        /// <param name="anBootverResponse"></param>
        /// <param name="aProgRowCommand"></param>
        /// <param name="aProgRowResponse"></param>
        /// <param name="aEnableUserProgCommand"></param>
        /// <param name="aEnableUserProgResponse"></param>
        /// <param name="aExitBootCommand"></param>
        /// <param name="aExitBootResponse"></param>
        public FirmwareBoard(FirmwareDefines.FirmwareBoardType anID, FirmwareDefines.FirmwareBoardGeneration aGeneration, UpdateService.T_VERSION_TYPES aVersionCommand, UpdateService.T_VERSION_TYPES aVersionResponse, UpdateService.T_BOOT_TYPES anEnterBootCommand, UpdateService.T_BOOT_TYPES anEnterBootResponse, UpdateService.T_BOOT_TYPES anEraseFlashCommand, UpdateService.T_BOOT_TYPES anEraseFlashResponse, UpdateService.T_BOOT_TYPES anBootverCommand, UpdateService.T_BOOT_TYPES anBootverResponse, UpdateService.T_BOOT_TYPES aProgRowCommand, UpdateService.T_BOOT_TYPES aProgRowResponse, UpdateService.T_BOOT_TYPES aEnableUserProgCommand, UpdateService.T_BOOT_TYPES aEnableUserProgResponse, UpdateService.T_BOOT_TYPES aExitBootCommand, UpdateService.T_BOOT_TYPES aExitBootResponse)
        {
            // The constructor sets only the id, the generation and the command/response pairs.
            // hardware_version, software_version and boot_version remain null until they are
            // assigned.
            this.id = anID;
            this.gen = aGeneration;
            // The version pair uses T_VERSION_TYPES, while every boot step uses T_BOOT_TYPES.
            this.version_command = aVersionCommand;
            this.version_response = aVersionResponse;
            // The twelve boot-step arguments share one enum type, so two swapped arguments still
            // compile and land in the wrong property. Keep call sites in the order enter boot,
            // erase flash, boot version, program row, enable user program, exit boot, with the
            // command before the response in each pair.
            this.enterboot_command = anEnterBootCommand;
            this.enterboot_response = anEnterBootResponse;
            // A command and its response are separate values, so a board may answer with a code
            // other than the one it was sent.
            this.eraseflash_command = anEraseFlashCommand;
            this.eraseflash_response = anEraseFlashResponse;
            this.bootver_command = anBootverCommand;
            this.bootver_response = anBootverResponse;
            this.progrow_command = aProgRowCommand;
            this.progrow_response = aProgRowResponse;
            this.enableuserprog_command = aEnableUserProgCommand;
            this.enableuserprog_response = aEnableUserProgResponse;
            this.exitboot_command = aExitBootCommand;
            this.exitboot_response = aExitBootResponse;
        }
   }
}
