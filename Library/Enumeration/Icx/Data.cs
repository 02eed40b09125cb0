/*
 * Byte values for device registers; many members share a value, so the name you get from a cast
 * byte is ambiguous.
 */
namespace Library.Enumeration.Icx
{
    public enum Data : byte
    {
        MCU_TYPE_RGB_LED = 0x4A, MCU_TYPE_RGB_LED_FTW3HY = 0x4D, MCU_TYPE_WHITE_LED = 0x4C,

        LED_ALL_OFF = 0x00, LED_ALL_ON, LED_RAINBOW,
        LED_BREATHING = 5,

        // 顏色來源
        LED_FOLLOW_BADGE_COLOR = 3, LED_AMBIENT_COLOR = 1, LED_TEMP_COLOR = 4,

        // Modern ARGB LED
        DISABLE_MASTER_FUNCTION = 0xCE, ENABLE_MASTER_FUNCTION = 0xAE,
        DOUBLE_MASTER = 0x00, SINGLE_MASTER = 0x06,
        GPU_RGB_TEMP_OFF = 0x00, GPU_RGB_TEMP_LOW, GPU_RGB_TEMP_MID, GPU_RGB_TEMP_HIGH,
        /// <summary>
        /// GPU temperature levels use bits 0-1, power uses bits 2-3 and memory uses bits 4-5, so
        /// one level from each can be ORed into a single byte. For example, GPU_RGB_TEMP_MID |
        /// PWR_RGB_TEMP_LOW | MEM_RGB_TEMP_HIGH is 0x02 | 0x04 | 0x30, which gives 0x36.
        /// </summary>
        PWR_RGB_TEMP_OFF = 0x00, PWR_RGB_TEMP_LOW = 0x04, PWR_RGB_TEMP_MID = 0x08, PWR_RGB_TEMP_HIGH = 0x0C,
        MEM_RGB_TEMP_OFF = 0x00, MEM_RGB_TEMP_LOW = 0x10, MEM_RGB_TEMP_MID = 0x20, MEM_RGB_TEMP_HIGH = 0x30,

        GPU_AUTO = 0x50, GPU_MANUAL = 0x51, PWR_AUTO = 0x60, PWR_MANUAL = 0x61
    }
}
