#pragma warning disable CA1707 // Identifiers should not contain underscores

namespace USBCommands
{
    public enum USBCommandsApplication
    {
        MSGTYPE_RSVD = 0,
        UNKNOWN_DEVICE_HDR = 1,
        UNKNOWN_HOST_HDR = 2,
        GET_DEVICE_INFO = 3,
        GET_DEVICE_INFO_REPLY = 4,
        GET_DEVICE_INFO_V2 = 5,
        GET_DEVICE_INFO_V2_REPLY = 6,
        SYSTEM_RESET = 7,
    }
}

namespace USBCommands
{
    public enum USBCommandsBootloader
    {
        RSVD = 0,
        GET_VERSIONS = 0xF0,
        ERASE_CHIP = 0xF1,
        FLASH_DATA = 0xF2,
        RUN_APP = 0xF3,
        FLASH_DATA_RET = 0xF4,
        DECRYPT_FILE_INFO = 0xF5,
        UNKNOWN_MSG = 0xF6,
        GET_SERIAL_NUMBER = 0xF7,
        GET_SERIAL_NUMBER_REPLY = 0xF8,
        GET_BOOTLOADER_CMD_VER = 0xF9,
        GET_BOOTLOADER_CMD_VER_REPLY = 0xFA,
        GET_BOOTLOADER_VERSION_VER = 0xFB,
        GET_APPLICATION_VERSION_VER = 0xFC,
        VERIFY_FLASH_DATA = 0xFD,
    }
}

namespace USBCommands
{
    public enum USBCommandsSwapBitApplication
    {
        MSGTYPE_RSVD = 0,
        UNKNOWN_DEVICE_HDR = 1,
        UNKNOWN_HOST_HDR = 2,
        GET_DEVICE_INFO = 3,
        GET_DEVICE_INFO_REPLY = 4,
        GET_DEVICE_INFO_V2 = 5,
        GET_DEVICE_INFO_V2_REPLY = 6,
        SYSTEM_RESET = 7,
        /// <summary>
        /// The same names carry different codes than in USBCommandsBootloader; for example, RUN_APP
        /// is 0xf4 here but 0xF3 there, so a byte must be read against the enum of the active
        /// protocol.
        /// </summary>
        ERASE_CHIP = 0xf0,
        ERASE_CHIP_REPLY = 0xf1,
        FLASH_DATA = 0xf2,
        FLASH_DATA_RET = 0xf3,
        RUN_APP = 0xf4,
        RUN_APP_REPLY = 0xf5,
        DECRYPT_FILE_INFO = 0xf6,
        DECRYPT_FILE_INFO_REPLY = 0xf7,
    }
}
