/*
 * BIOS kinds: normal, OC, LN2, and beta variants of the first two.
 */
namespace Library.Model.ResizableBar
{
    public enum BIOS_CATEGORY
    {
        Normal,
        OC,
        LN2,
        Normal_beta,
        OC_beta,
    }
}
