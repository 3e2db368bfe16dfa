// Replacement for the vid codec's per-frame scan description (visuals, areas, coordinates),
// written with each frame by AlsarenImage.
using System;
using System.Collections.Generic;
using System.IO;

namespace Alsaren.vCloud.Common.Vid2.Visuals
{
    public enum AlsarenModeType { FourD, B, CM, C, P, M, UNDEFINED }

    public enum AlsarenDisplayMode { BBig_Dual, Big_Dual, Dual, Quad, Single, SS_Dual, TView, UNDEFINED }

    public enum AlsarenVisualIndicator { B, DCW, M, DPW }

    public enum AlsarenAreaIndicator { MPR_A, MPR_B, MPR_C, B, UNDEFINED }

    /// <summary>Ultrasound is the tissue area, so it shares the value of B.</summary>
    public enum AlsarenVisualAreaType { BDISPLAY, B_ZOOM, B, Ultrasound = B, FourD, DCW, PDISPLAY, P_ZOOM, P, M, DPW, MAM, PWV }

    public enum AlsarenUnit { Pixel, Centimeter, Millimeter, Second, Millisecond, CentimeterPerSecond, Hertz, Degree }

    public struct AlsarenPoint
    {
        public AlsarenPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct AlsarenRect
    {
        public AlsarenRect(AlsarenPoint topLeft, AlsarenPoint bottomRight)
            : this(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y)
        {
        }

        public AlsarenRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }

        internal void Write(BinaryWriter w)
        {
            w.Write(X);
            w.Write(Y);
            w.Write(Width);
            w.Write(Height);
        }

        internal static AlsarenRect Read(BinaryReader r)
        {
            return new AlsarenRect(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        }
    }

    public class AlsarenLogicalCoordinate
    {
        public AlsarenLogicalCoordinate(bool flipH, bool flipV, AlsarenRect region, AlsarenUnit xUnit, AlsarenUnit yUnit)
        {
            FlipHorizontal = flipH;
            FlipVertical = flipV;
            Region = region;
            XUnit = xUnit;
            YUnit = yUnit;
        }

        public bool FlipHorizontal { get; }
        public bool FlipVertical { get; }
        public AlsarenRect Region { get; }
        public AlsarenUnit XUnit { get; }
        public AlsarenUnit YUnit { get; }
    }

    /// <summary>
    /// Every coordinate keeps its numbers in Values, in the order its (double[]) ctor takes them,
    /// so all kinds are written and read the same way.
    /// </summary>
    public abstract class AlsarenPhysicalCoordinate
    {
        private static readonly Type[] Kinds =
        {
            typeof(AlsarenConvexTissuePhysicalCoordinate), typeof(AlsarenLinearTissuePhysicalCoordinate),
            typeof(AlsarenConvexTVTissuePhysicalCoordinate), typeof(AlsarenLinearTVTissuePhysicalCoordinate),
            typeof(AlsarenDopplerPhysicalCoordinate), typeof(AlsarenTissueTimeMotionPhysicalCoordinate),
            typeof(AlsarenMAMPhysicalCoordinate), typeof(AlsarenPWVPhysicalCoordinate)
        };

        internal readonly double[] Values;

        internal AlsarenPhysicalCoordinate(double[] values)
        {
            Values = values;
        }

        internal static void Write(BinaryWriter w, AlsarenPhysicalCoordinate c)
        {
            w.Write(c == null ? -1 : Array.IndexOf(Kinds, c.GetType()));
            if (c == null)
            {
                return;
            }
            w.Write(c.Values.Length);
            foreach (var v in c.Values)
            {
                w.Write(v);
            }
        }

        internal static AlsarenPhysicalCoordinate Read(BinaryReader r)
        {
            var kind = r.ReadInt32();
            if (kind < 0)
            {
                return null;
            }
            var values = new double[r.ReadInt32()];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = r.ReadDouble();
            }
            return (AlsarenPhysicalCoordinate)Activator.CreateInstance(Kinds[kind],
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { values }, null);
        }
    }

    public abstract class AlsarenTissuePhysicalCoordinate : AlsarenPhysicalCoordinate
    {
        internal AlsarenTissuePhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double DepthEnd => Values[0];
        public double DepthStart => Values[1];
        public double Width => Values[2];
        public double BeamPosition => Values[3];
    }

    public class AlsarenConvexTissuePhysicalCoordinate : AlsarenTissuePhysicalCoordinate
    {
        public AlsarenConvexTissuePhysicalCoordinate(double depthEnd, double depthStart, double width, double beamPosition, double zeroRadius)
            : base(new[] { depthEnd, depthStart, width, beamPosition, zeroRadius })
        {
        }

        internal AlsarenConvexTissuePhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double ZeroRadius => Values[4];
    }

    public class AlsarenConvexTVTissuePhysicalCoordinate : AlsarenConvexTissuePhysicalCoordinate
    {
        public AlsarenConvexTVTissuePhysicalCoordinate(double depthEnd, double depthStart, double width, double beamPosition,
            double zeroRadius, double originalZeroRadius, double originalRocx)
            : base(new[] { depthEnd, depthStart, width, beamPosition, zeroRadius, originalZeroRadius, originalRocx })
        {
        }

        internal AlsarenConvexTVTissuePhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double OriginalZeroRadius => Values[5];
        public double OriginalRocx => Values[6];
    }

    public class AlsarenLinearTissuePhysicalCoordinate : AlsarenTissuePhysicalCoordinate
    {
        public AlsarenLinearTissuePhysicalCoordinate(double depthEnd, double depthStart, double width, double beamPosition, double steer)
            : base(new[] { depthEnd, depthStart, width, beamPosition, steer })
        {
        }

        internal AlsarenLinearTissuePhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double Steer => Values[4];
    }

    /// <summary>A TV linear coordinate has no steer (0); its zero radius is kept after it.</summary>
    public class AlsarenLinearTVTissuePhysicalCoordinate : AlsarenLinearTissuePhysicalCoordinate
    {
        public AlsarenLinearTVTissuePhysicalCoordinate(double depthEnd, double depthStart, double width, double beamPosition, double zeroRadius)
            : base(new[] { depthEnd, depthStart, width, beamPosition, 0, zeroRadius })
        {
        }

        internal AlsarenLinearTVTissuePhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double ZeroRadius => Values[5];
    }

    public class AlsarenDopplerPhysicalCoordinate : AlsarenPhysicalCoordinate
    {
        public AlsarenDopplerPhysicalCoordinate(double sweepSpeed, double max, double min, double baseLine)
            : base(new[] { sweepSpeed, max, min, baseLine })
        {
        }

        internal AlsarenDopplerPhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double SweepSpeed => Values[0];
        public double Max => Values[1];
        public double Min => Values[2];
        public double BaseLine => Values[3];
    }

    public class AlsarenTissueTimeMotionPhysicalCoordinate : AlsarenPhysicalCoordinate
    {
        public AlsarenTissueTimeMotionPhysicalCoordinate(double sweepSpeed, double max, double min, double depthStart, double depthEnd)
            : base(new[] { sweepSpeed, max, min, depthStart, depthEnd })
        {
        }

        internal AlsarenTissueTimeMotionPhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double SweepSpeed => Values[0];
        public double Max => Values[1];
        public double Min => Values[2];
        public double DepthStart => Values[3];
        public double DepthEnd => Values[4];
    }

    public class AlsarenMAMPhysicalCoordinate : AlsarenPhysicalCoordinate
    {
        public AlsarenMAMPhysicalCoordinate(double sweepSpeed, double max, double min, double depthStart, double depthEnd)
            : base(new[] { sweepSpeed, max, min, depthStart, depthEnd })
        {
        }

        internal AlsarenMAMPhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double SweepSpeed => Values[0];
        public double Max => Values[1];
        public double Min => Values[2];
        public double DepthStart => Values[3];
        public double DepthEnd => Values[4];
    }

    public class AlsarenPWVPhysicalCoordinate : AlsarenPhysicalCoordinate
    {
        public AlsarenPWVPhysicalCoordinate(double sweepSpeed, double max, double min, double depthStart, double depthEnd)
            : base(new[] { sweepSpeed, max, min, depthStart, depthEnd })
        {
        }

        internal AlsarenPWVPhysicalCoordinate(double[] values) : base(values)
        {
        }

        public double SweepSpeed => Values[0];
        public double Max => Values[1];
        public double Min => Values[2];
        public double DepthStart => Values[3];
        public double DepthEnd => Values[4];
    }

    public class AlsarenTissue3DArea
    {
        public AlsarenTissue3DArea(AlsarenRect bounds, double cmPerPixel, AlsarenPoint origin, AlsarenAreaIndicator indicator)
        {
            Bounds = bounds;
            CmPerPixel = cmPerPixel;
            Origin = origin;
            Indicator = indicator;
        }

        public AlsarenRect Bounds { get; }
        public double CmPerPixel { get; }
        public AlsarenPoint Origin { get; }
        public AlsarenAreaIndicator Indicator { get; }
    }

    public class AlsarenMode
    {
        public AlsarenMode(string name, string displayName, AlsarenModeType type)
        {
            Name = name;
            DisplayName = displayName;
            Type = type;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public AlsarenModeType Type { get; }
    }

    public abstract class AlsarenVisual
    {
        public AlsarenDisplayMode DisplayMode { get; set; }
        public AlsarenVisualIndicator Indicator { get; set; }
        public ICollection<AlsarenMode> Modes { get; } = new List<AlsarenMode>();
        public AlsarenModeType ActiveModeType { get; set; }

        internal abstract void WriteAreas(BinaryWriter w);

        internal abstract void ReadAreas(BinaryReader r);

        internal void Write(BinaryWriter w)
        {
            w.Write(this is Alsaren3DVisual);
            w.Write((int)DisplayMode);
            w.Write((int)Indicator);
            w.Write((int)ActiveModeType);
            w.Write(Modes.Count);
            foreach (var mode in Modes)
            {
                VidIO.WriteString(w, mode.Name);
                VidIO.WriteString(w, mode.DisplayName);
                w.Write((int)mode.Type);
            }
            WriteAreas(w);
        }

        internal static AlsarenVisual Read(BinaryReader r)
        {
            AlsarenVisual visual = r.ReadBoolean() ? (AlsarenVisual)new Alsaren3DVisual() : new Alsaren2DVisual();
            visual.DisplayMode = (AlsarenDisplayMode)r.ReadInt32();
            visual.Indicator = (AlsarenVisualIndicator)r.ReadInt32();
            visual.ActiveModeType = (AlsarenModeType)r.ReadInt32();
            for (int i = 0, n = r.ReadInt32(); i < n; i++)
            {
                visual.Modes.Add(new AlsarenMode(VidIO.ReadString(r), VidIO.ReadString(r), (AlsarenModeType)r.ReadInt32()));
            }
            visual.ReadAreas(r);
            return visual;
        }
    }

    public class Alsaren2DVisual : AlsarenVisual
    {
        public IDictionary<AlsarenVisualAreaType, AlsarenPhysicalCoordinate> PhysicalCoordinates { get; } =
            new Dictionary<AlsarenVisualAreaType, AlsarenPhysicalCoordinate>();

        public IDictionary<AlsarenVisualAreaType, AlsarenLogicalCoordinate> LogicalCoordinates { get; } =
            new Dictionary<AlsarenVisualAreaType, AlsarenLogicalCoordinate>();

        internal override void WriteAreas(BinaryWriter w)
        {
            w.Write(PhysicalCoordinates.Count);
            foreach (var pair in PhysicalCoordinates)
            {
                w.Write((int)pair.Key);
                AlsarenPhysicalCoordinate.Write(w, pair.Value);
            }
            w.Write(LogicalCoordinates.Count);
            foreach (var pair in LogicalCoordinates)
            {
                var c = pair.Value;
                w.Write((int)pair.Key);
                w.Write(c.FlipHorizontal);
                w.Write(c.FlipVertical);
                c.Region.Write(w);
                w.Write((int)c.XUnit);
                w.Write((int)c.YUnit);
            }
        }

        internal override void ReadAreas(BinaryReader r)
        {
            for (int i = 0, n = r.ReadInt32(); i < n; i++)
            {
                PhysicalCoordinates.Add((AlsarenVisualAreaType)r.ReadInt32(), AlsarenPhysicalCoordinate.Read(r));
            }
            for (int i = 0, n = r.ReadInt32(); i < n; i++)
            {
                LogicalCoordinates.Add((AlsarenVisualAreaType)r.ReadInt32(), new AlsarenLogicalCoordinate(r.ReadBoolean(),
                    r.ReadBoolean(), AlsarenRect.Read(r), (AlsarenUnit)r.ReadInt32(), (AlsarenUnit)r.ReadInt32()));
            }
        }
    }

    public class Alsaren3DVisual : AlsarenVisual
    {
        public ICollection<AlsarenTissue3DArea> Tissue3DAreas { get; } = new List<AlsarenTissue3DArea>();

        internal override void WriteAreas(BinaryWriter w)
        {
            w.Write(Tissue3DAreas.Count);
            foreach (var area in Tissue3DAreas)
            {
                area.Bounds.Write(w);
                w.Write(area.CmPerPixel);
                w.Write(area.Origin.X);
                w.Write(area.Origin.Y);
                w.Write((int)area.Indicator);
            }
        }

        internal override void ReadAreas(BinaryReader r)
        {
            for (int i = 0, n = r.ReadInt32(); i < n; i++)
            {
                Tissue3DAreas.Add(new AlsarenTissue3DArea(AlsarenRect.Read(r), r.ReadDouble(),
                    new AlsarenPoint(r.ReadDouble(), r.ReadDouble()), (AlsarenAreaIndicator)r.ReadInt32()));
            }
        }
    }
}
