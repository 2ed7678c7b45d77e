/*
 * Names eleven wallpaper kinds; Video is zero, so it is the default value.
 */
namespace DesktopMediaPlayer
{
    public enum WallpaperType
    {
        Video,
        Image,
        Gif,
        Web,
        SystemInfo,
        Weather,
        Flyer,
        Ime,
        News,
        Calendar,
        Memo
    }
}
