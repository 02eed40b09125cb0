/*
 * Three temperature thresholds, each with a color, bundled for GPU, power and memory;
 * IAcx50LedCtrl reads and writes the whole bundle as one value.
 */
using System.Windows.Media;


namespace Library.Interface
{
    public struct TemperatureColor
    {
        public int nTempLow;
        public Color crLow;
        public int nTempMiddle;
        public Color crMiddle;
        public int nTempHigh;
        public Color crHigh;
    }

    public struct TemperatureColors
    {
        public TemperatureColor tcGpu;
        public TemperatureColor tcPower;
        public TemperatureColor tcMemory;
    }
}
