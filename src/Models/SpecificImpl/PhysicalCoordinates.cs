using Alsaren.Models.Base.ViewPorts;

namespace Alsaren.Models.SpecificImpl.PhysicalCoordinates
{
    public class ConvexTissuePhysicalCoordinate : IPhysicalCoordinate
    {
        public double DepthStart { get; set; }

        public double DepthEnd { get; set; }

        public double Width { get; set; }

        public double BeamPosition { get; set; }

        public double ZeroRadius { get; set; }
    }

    /// <summary>
    /// A convex tissue coordinate in the trapezoid (TV) view, with the radius and centre it had
    /// before the view was widened.
    /// </summary>
    public class ConvexTVTissuePhysicalCoordinate : ConvexTissuePhysicalCoordinate
    {
        public double OriginalZeroRadius { get; set; }

        public double OriginalRocx { get; set; }
    }

    public class LinearTissuePhysicalCoordinate : IPhysicalCoordinate
    {
        public double DepthStart { get; set; }

        public double DepthEnd { get; set; }

        public double Width { get; set; }

        public double BeamPosition { get; set; }

        public double Steer { get; set; }
    }

    public class LinearTVTissuePhysicalCoordinate : LinearTissuePhysicalCoordinate
    {
        public double ZeroRadius { get; set; }
    }

    public class DopplerPhysicalCoordinate : IPhysicalCoordinate
    {
        public double SweepSpeed { get; set; }

        public double Max { get; set; }

        public double Min { get; set; }

        public double BaseLine { get; set; }
    }

    public class TissueTimeMotionPhysicalCoordiante : IPhysicalCoordinate
    {
        public double SweepSpeed { get; set; }

        public double Max { get; set; }

        public double Min { get; set; }

        public double DepthStart { get; set; }

        public double DepthEnd { get; set; }
    }

    public interface IMAMPhysicalCoordinate : IPhysicalCoordinate
    {
        double SweepSpeed { get; }

        double Max { get; }

        double Min { get; }

        double DepthStart { get; }

        double DepthEnd { get; }
    }

    public class PwvPhysicalCoordinate : IPhysicalCoordinate
    {
        public double SweepSpeed { get; set; }

        public double Max { get; set; }

        public double Min { get; set; }

        public double DepthStart { get; set; }

        public double DepthEnd { get; set; }
    }
}
