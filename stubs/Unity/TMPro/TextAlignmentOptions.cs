// Stands in for TMPro.TextAlignmentOptions, FontStyles and TextOverflowModes: text layout settings.
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right }

    public enum FontStyles { Normal, Bold }

    public enum TextOverflowModes { Overflow, Ellipsis }
}
