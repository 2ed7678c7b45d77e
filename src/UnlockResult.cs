/*
 * Names four unlock outcomes; Success is zero, so it is the default value.
 */
namespace DesktopMediaPlayer
{
    internal enum UnlockResult
    {
        Success,
        InvalidKeyword,
        UsedOnOtherMachine,
        NetworkError
    }
}
