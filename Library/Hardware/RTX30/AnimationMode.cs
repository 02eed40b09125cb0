/*
 * Animation slots stored as bytes, where 0xff selects no animation.
 */
namespace Library.Hardware.RTX30
{
    public enum AnimationMode : byte
    {
        DefaultAnimation1,
        DefaultAnimation2,
        DefaultAnimation3,
        DefaultAnimation4,
        DefaultAnimation5,
        DefaultAnimation6,
        /// <summary>
        /// Counting continues from the defaults, so the user slots are 6, 7 and 8.
        /// </summary>
        UserAnimaiton1,
        UserAnimaiton2,
        UserAnimaiton3,
        NoAnimation = 0xff,
    }
}
