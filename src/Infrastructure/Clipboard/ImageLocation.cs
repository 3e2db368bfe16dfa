namespace Alsaren.Infrastructure.Clipboard.ImageLocation
{
    /// <summary>
    /// Where on the body an image was taken.
    /// </summary>
    public interface IImageLocation
    {
    }

    /// <summary>
    /// Both location classes share this enum; for carotid images it gives the side, so a change
    /// here affects both.
    /// </summary>
    public enum Position
    {
        Left,
        Right
    }

    public enum Quadrant
    {
        UpperOuter,
        UpperInner,
        LowerOuter,
        LowerInner,
        Central
    }

    public class BreastImageLocationInfo : IImageLocation
    {
        public Position Position { get; set; }

        public Quadrant Quadrant { get; set; }
    }

    public class CarotidImageLocation : IImageLocation
    {
        public Position CarotidPosition { get; set; }
    }
}
