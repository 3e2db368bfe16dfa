using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Models.Base.ViewPorts;
using Alsaren.Models.Base.VisualAreas;

namespace Alsaren.Models.FourDMode
{
    public enum VisualAreaIndicator
    {
        MPR_A,
        MPR_B,
        MPR_C,
        B,
        VR,
        UNDEFINED
    }

    /// <summary>
    /// One pane of a 3D layout: an MPR plane, the rendered volume or the B image.
    /// </summary>
    public class Tissue3DArea : IVisualArea
    {
        public VisualAreaIndicator Indicator { get; set; }

        public DRect Bounds { get; set; }

        public double CmPerPixel { get; set; }

        public VisualAreaTypeEnum VisualAreaType { get; set; } = VisualAreaTypeEnum.TissueArea;

        public bool IsAssociateArea { get; set; }

        public bool IsZoomArea { get; set; }

        public bool IsVisible { get; set; } = true;

        public IViewPort ViewPort { get; set; }
    }
}
