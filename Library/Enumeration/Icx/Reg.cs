namespace Library.Enumeration.Icx
{
    public enum Reg : byte
    {
        MCUTYPE = 0x03, FIRMWARE_L = 0x04, FIRMWARE_H = 0x05,
        LOGO_JALNOVEX = 0x0C,       // LED OFF, LED ON, LED RAINBOW...
        /// <summary>
        /// JALNOVEX_G, JALNOVEX_B and JALNOVEX_MODE take 0x0A, 0x0B and 0x0C by increment, so
        /// JALNOVEX_MODE equals LOGO_JALNOVEX.
        /// </summary>
        JALNOVEX_R = 0x09, JALNOVEX_G, JALNOVEX_B, JALNOVEX_MODE,       // R, G, B, LED Mode (User, Temp, ...)
        BREATH_PERIOD = 0x19,   // 頻率
        PWM1_OUT = 0x60,        // PWM1
        PWM2_OUT,               // PWM2
        /// <summary>
        /// Each tachometer count spans three consecutive registers, low byte first.
        /// </summary>
        INT0_COUNTER_LOW = 0x62, INT0_COUNTER_MED, INT0_COUNTER_HIGH, // Tachometer1
        INT1_COUNTER_LOW = 0x65, INT1_COUNTER_MED, INT1_COUNTER_HIGH, // Tachometer2
        OUT_SWITCH = 0x6F,

        RGB9_GATE_SWITCH    = 0x24,
        AMBIENT_GPU_R   = 0x30, AMBIENT_GPU_G, AMBIENT_GPU_B,       // R, G, B
        AMBIENT_POWER_R = 0x33, AMBIENT_POWER_G, AMBIENT_POWER_B,       // R, G, B
        AMBIENT_MEMORY_R= 0x36, AMBIENT_MEMORY_G = 0x37, AMBIENT_MEMORY_B = 0x38,       // R, G, B
        
        RGB9_MODE           = 0x58,
        RGB_TEMP_MODE       = 0x89,

        /// <summary>
        /// Each zone holds four levels of R, G, B triples in twelve consecutive registers, 0x90 to
        /// 0x9B for the GPU.
        /// </summary>
        GPU_RGB_TEMP_OFF_R = 0x90, GPU_RGB_TEMP_OFF_G, GPU_RGB_TEMP_OFF_B,
        GPU_RGB_TEMP_LOW_R, GPU_RGB_TEMP_LOW_G, GPU_RGB_TEMP_LOW_B,
        GPU_RGB_TEMP_MID_R, GPU_RGB_TEMP_MID_G, GPU_RGB_TEMP_MID_B,
        GPU_RGB_TEMP_HIGH_R, GPU_RGB_TEMP_HIGH_G, GPU_RGB_TEMP_HIGH_B,

        PWR_RGB_TEMP_OFF_R = 0xA0, PWR_RGB_TEMP_OFF_G, PWR_RGB_TEMP_OFF_B,
        PWR_RGB_TEMP_LOW_R, PWR_RGB_TEMP_LOW_G, PWR_RGB_TEMP_LOW_B,
        PWR_RGB_TEMP_MID_R, PWR_RGB_TEMP_MID_G, PWR_RGB_TEMP_MID_B,
        PWR_RGB_TEMP_HIGH_R, PWR_RGB_TEMP_HIGH_G, PWR_RGB_TEMP_HIGH_B,

        MEM_RGB_TEMP_OFF_R = 0xB0, MEM_RGB_TEMP_OFF_G, MEM_RGB_TEMP_OFF_B,
        MEM_RGB_TEMP_LOW_R, MEM_RGB_TEMP_LOW_G, MEM_RGB_TEMP_LOW_B,
        MEM_RGB_TEMP_MID_R, MEM_RGB_TEMP_MID_G, MEM_RGB_TEMP_MID_B,
        MEM_RGB_TEMP_HIGH_R, MEM_RGB_TEMP_HIGH_G, MEM_RGB_TEMP_HIGH_B,

        // Modern ARGB LED
        MASTER_FUNCTION = 0x6A,
        
        /// <summary>
        /// These nine registers run 0x80 to 0x88 by increment, ending just before RGB_TEMP_MODE at
        /// 0x89.
        /// </summary>
        GPU_RGB_TEMP_LOW = 0x80, GPU_RGB_TEMP_MID, GPU_RGB_TEMP_HIGH,
        PWR_RGB_TEMP_LOW, PWR_RGB_TEMP_MID, PWR_RGB_TEMP_HIGH,
        MEM_RGB_TEMP_LOW, MEM_RGB_TEMP_MID, MEM_RGB_TEMP_HIGH,

        GPU1 = 0x71,
        /// <summary>
        /// MEM1 and MEM2 are 0x73 and 0x74, and PWR0 to PWR4 continue from 0x75 to 0x79.
        /// </summary>
        MEM0 = 0x72, MEM1, MEM2,
        PWR0, PWR1, PWR2, PWR3, PWR4,
    }
}
