/*
 * Byte product codes.
 */
namespace Library.Hardware.RTX30
{
    public enum ProductID : byte
    {
		IAP = 0xa0,
		IAP_KINGPIN,
		/// <summary>
		/// Restarting at 1 numbers the boards 1 through 10, apart from IAP at 0xa0 and IAP_KINGPIN
		/// at 0xa1.
		/// </summary>
		E221_XC3 = 1,
		E227_FTW3,
		E223_KINGPIN,
		E230_FTW3,
		E229_3Fans,
		E221_E222_XC3_HYBRID,
		E221_E222_XC3_HC,
		E227_E228_FTW3_HYBRID,
		E227_E228_FTW3_HC,
		E223_KINGPIN_HC,
		Unknown = 0xff
    }
}
