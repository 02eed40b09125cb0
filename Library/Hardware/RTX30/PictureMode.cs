/*
 * Picture slots: defaults at 0 to 5, user pictures at 0x20 to 0x22, and NoPicture at 0xff.
 */
namespace Library.Hardware.RTX30
{
    public enum PictureMode : byte
    {
        DefaultPicture0,
        DefaultPicture1,
        DefaultPicture2,
        DefaultPicture3,
        DefaultPicture4,
        DefaultPicture5,
        UserPicture0 = 0x20,
        UserPicture1,
        UserPicture2,
        NoPicture = 0xff,
    }
}
