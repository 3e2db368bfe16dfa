using System;
using System.Collections.Generic;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Models.Base.Functions;
using Alsaren.Models.Base.Modes;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Models.Base.ViewPorts;
using Alsaren.Models.Base.VisualAreas;
using Alsaren.vCloud.Common.Vid2.Visuals;

namespace Alsaren.Models.Base.Visuals
{
    public interface IVisual
    {
        DisplayModeEnum DisplayMode { get; }

        ReferenceAreaEnum AreaIndicator { get; }

        IDictionary<string, IFunction> SupportedFunctions { get; }

        IProbe Probe { get; }

        ITissue Tissue { get; }

        IMode TimeMotion { get; }

        IMode ActiveMode { get; }

        IEnumerable<IMode> WorkingModes { get; }

        IEnumerable<IVisualArea> VisualAreas { get; }

        ICinePlayer CinePlayer { get; }

        bool Freezed { get; }

        /// <summary>
        /// The same flag as Freezed.
        /// </summary>
        bool IsFreezed { get; }

        event EventHandler FreezedChanged;
    }

    public interface IVrdVisual : IVisual
    {
        IStorageSession StoreSession { get; }
    }
}

namespace Alsaren.Models.Base.Modes
{
    public class ModeMeta
    {
        public ModeMeta(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    public interface IMode
    {
        string Name { get; }

        ModeMeta Meta { get; }
    }

    public interface ITissue : IMode
    {
    }

    public interface IFlow : IMode
    {
    }

    public interface IFlowM : IMode
    {
    }

    public interface IDopplerTimeMotion : IMode
    {
    }

    public interface ITissueTimeMotion : IMode
    {
    }

    public interface IStrainRateTimeMotion : IMode
    {
    }

    public interface IStic : IMode
    {
    }

    public interface I4D : IMode
    {
    }

    public interface IThreeD : IMode
    {
        bool InPre3D { get; }
    }

    /// <summary>
    /// A wait on the render thread that a 3D cine visitor paces itself with.
    /// </summary>
    public interface IRenderDispatcherWait
    {
    }

    public interface I3D : IThreeD
    {
        bool Auto3DCine { get; }

        IRenderDispatcherWait CreateRenderDispatcherWait(ITissue tissue);

        ICineVisitor CreateCineVisitor(IRenderDispatcherWait wait);
    }

    public interface IMultiAngleM : IMode
    {
        IMultiAngleMFunction Function { get; }
    }
}

namespace Alsaren.Models.Base.Functions
{
    public interface IFunction
    {
    }

    public interface IMultiAngleMFunction : IFunction
    {
        bool MamOn { get; }
    }
}

namespace Alsaren.Models.TView
{
    public interface ITViewFunction : Alsaren.Models.Base.Functions.IFunction
    {
        bool TissueTViewOn { get; }
    }
}

namespace Alsaren.Models.Base.ProbeAndApplications
{
    public enum ProbePhysicalEnum
    {
        Convex,
        Linear,
        Array3D,
        Phased
    }

    public interface IProbe
    {
        string Name { get; }

        ProbePhysicalEnum ProbePhysical { get; }

        ApplicationInfo Application { get; }
    }

    public class ApplicationInfo
    {
        public string Id { get; set; }

        public string OriginalId { get; set; }

        public string Name { get; set; }

        public string CategoryName { get; set; }

        public string ProbeName { get; set; }

        public bool IsUserDefined { get; set; }
    }
}

namespace Alsaren.Models.Base.VisualAreas
{
    public interface IVisualArea
    {
        VisualAreaTypeEnum VisualAreaType { get; }

        bool IsAssociateArea { get; }

        bool IsZoomArea { get; }

        bool IsVisible { get; }

        IViewPort ViewPort { get; }
    }
}

namespace Alsaren.Models.Base.ViewPorts
{
    public interface IPhysicalCoordinate
    {
    }

    public interface IViewPort
    {
        bool IsFlipHorizontal { get; }

        bool IsFlipVertical { get; }

        AlsarenUnit XUnit { get; }

        AlsarenUnit YUnit { get; }

        DRect Region { get; }

        IPhysicalCoordinate Physical { get; }
    }
}
