using Alsaren.DataTypes;

namespace Alsaren.Infrastructure
{
    /// <summary>
    /// A screen element that maps its own points to screen coordinates.
    /// </summary>
    public interface IFrameworkElement
    {
        double ActualWidth { get; }

        double ActualHeight { get; }

        DPoint PointToScreen(DPoint point);
    }
}
