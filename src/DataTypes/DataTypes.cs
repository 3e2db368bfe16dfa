using System;

namespace Alsaren.DataTypes
{
    public struct DPoint
    {
        public DPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    /// <summary>
    /// A rectangle given by two opposite corners.
    /// </summary>
    public struct DRect
    {
        public static readonly DRect Empty = new DRect();

        /// <summary>
        /// Corners may come in any order; Min and Max sort them, so Width and Height are never
        /// negative. Corners (5, 1) and (2, 4) give Left 2, Top 1, Width 3 and Height 3.
        /// </summary>
        public DRect(DPoint corner1, DPoint corner2)
        {
            Left = Math.Min(corner1.X, corner2.X);
            Top = Math.Min(corner1.Y, corner2.Y);
            Right = Math.Max(corner1.X, corner2.X);
            Bottom = Math.Max(corner1.Y, corner2.Y);
        }

        public double Left { get; }

        public double Top { get; }

        public double Right { get; }

        public double Bottom { get; }

        public double X => Left;

        public double Y => Top;

        public double Width => Right - Left;

        public double Height => Bottom - Top;
    }
}
