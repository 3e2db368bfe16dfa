// Stand-in for the scanner's imaging engine: probes, visuals, visual areas and viewports, and the
// probe manager whose scan image holds the live visual.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Functions;
using Alsaren.Models.Base.Modes;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Models.Base.ViewPorts;
using Alsaren.Models.Base.VisualAreas;
using Alsaren.Models.Base.Visuals;
using Alsaren.Models.SpecificImpl.PhysicalCoordinates;
using Alsaren.vCloud.Common.Vid2.Visuals;

namespace Alsaren.Stubs.Scanner
{
    public class Probe : IProbe
    {
        public string Name { get; set; }

        public ProbePhysicalEnum ProbePhysical { get; set; }

        public ApplicationInfo Application { get; set; }
    }

    public class ViewPort : IViewPort
    {
        public bool IsFlipHorizontal { get; set; }

        public bool IsFlipVertical { get; set; }

        public AlsarenUnit XUnit { get; set; } = AlsarenUnit.Centimeter;

        public AlsarenUnit YUnit { get; set; } = AlsarenUnit.Centimeter;

        public DRect Region { get; set; }

        public IPhysicalCoordinate Physical { get; set; }
    }

    public class VisualArea : IVisualArea
    {
        public VisualAreaTypeEnum VisualAreaType { get; set; }

        public bool IsAssociateArea { get; set; }

        public bool IsZoomArea { get; set; }

        public bool IsVisible { get; set; } = true;

        public IViewPort ViewPort { get; set; }
    }

    public class Visual : IVrdVisual
    {
        private bool _freezed;

        public DisplayModeEnum DisplayMode { get; set; } = DisplayModeEnum.Single;

        public ReferenceAreaEnum AreaIndicator { get; set; } = ReferenceAreaEnum.B;

        public IDictionary<string, IFunction> SupportedFunctions { get; } = new Dictionary<string, IFunction>();

        public IProbe Probe { get; set; }

        public ITissue Tissue { get; set; }

        public IMode TimeMotion { get; set; }

        public IMode ActiveMode { get; set; }

        public List<IMode> Modes { get; } = new List<IMode>();

        public IEnumerable<IMode> WorkingModes => Modes;

        public List<IVisualArea> Areas { get; } = new List<IVisualArea>();

        public IEnumerable<IVisualArea> VisualAreas => Areas;

        public ICinePlayer CinePlayer { get; set; }

        public IStorageSession StoreSession { get; set; }

        public bool Freezed
        {
            get { return _freezed; }
            set
            {
                if (_freezed != value)
                {
                    _freezed = value;
                    FreezedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsFreezed => Freezed;

        public event EventHandler FreezedChanged;
    }

    public class ScanImage : IScanImage
    {
        public List<IVisual> Visuals { get; } = new List<IVisual>();

        public IVisual LiveVisual => Visuals.FirstOrDefault();

        public IEnumerable<KeyValuePair<int, IVisual>> CurrentVisuals => Visuals.Select((v, i) => new KeyValuePair<int, IVisual>(i, v)).ToList();
    }

    public class ProbeManager : IProbeManager
    {
        public ProbeManager(ScanImage scanImage)
        {
            ScanImage = scanImage;
        }

        public IScanImage ScanImage { get; }

        /// <summary>
        /// A convex abdomen probe scanning in B: one visible tissue area, a cine buffer of 100
        /// frames at 25 fps and a storage session at the same rate.
        /// </summary>
        public static ProbeManager CreateDefault()
        {
            var player = new CinePlayer(25, 100);
            var tissue = new TissueMode();
            var visual = new Visual
            {
                Probe = new Probe
                {
                    Name = "C5-2",
                    ProbePhysical = ProbePhysicalEnum.Convex,
                    Application = new ApplicationInfo { Id = "Abd", OriginalId = "Abdomen", Name = "Abdomen", CategoryName = "General", ProbeName = "C5-2" }
                },
                Tissue = tissue,
                ActiveMode = tissue,
                CinePlayer = player,
                StoreSession = new StorageSession(25)
            };
            visual.Modes.Add(tissue);
            visual.Areas.Add(new VisualArea
            {
                VisualAreaType = VisualAreaTypeEnum.TissueArea,
                ViewPort = new ViewPort
                {
                    Region = new DRect(new DPoint(0, 0), new DPoint(12, 16)),
                    Physical = new ConvexTissuePhysicalCoordinate { DepthStart = 0, DepthEnd = 16, Width = 60, BeamPosition = 0, ZeroRadius = 4 }
                }
            });
            var scanImage = new ScanImage();
            scanImage.Visuals.Add(visual);
            return new ProbeManager(scanImage);
        }
    }
}
