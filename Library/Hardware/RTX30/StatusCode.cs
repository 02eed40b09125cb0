/*
 * Result codes where zero (STATUS_SUCCESS) means success and every other value names the step that
 * failed: initialization, file checks, write enable, reading information, flash erase and write,
 * reset, IAP mode entry, or checksum handling.
 */
namespace Library.Hardware.RTX30
{
    public enum StatusCode
    {
        STATUS_SUCCESS,
        STATUS_INITIALIZE_FAILED,
        STATUS_FILE_NOT_FOUND,
        STATUS_INVALID_FILE,
        STATUS_ENABLE_WRITE_FAILED,
        STATUS_READ_INFORMATION_FAILED,
        STATUS_ERASE_SECTOR_FAILED,
        STATUS_SET_FLASH_ADDRESS_FAILED,
        STATUS_SET_FLASH_DATA_FAILED,
        STATUS_FLASH_AP_COMPLETE_FAILED,
        STATUS_RESET_SYSTEM_FAILED,
        STATUS_ENTER_IAP_MODE_FAILED,
        STATUS_ENTER_IAP_MODE_FAILED_STILL_IN_E221_XC3,
        STATUS_ENTER_IAP_MODE_FAILED_INVALID_ID,
        STATUS_RESET_CHECKSUM_FAILED,
        STATUS_READ_CHECKSUM_FAILED,
        STATUS_CHECKSUM_ERROR,
    }
}
