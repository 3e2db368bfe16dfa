using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Alsaren.DataTypes;
using Alsaren.Enums;
using Alsaren.Infrastructure;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Functions;
using Alsaren.Models.Base.Modes;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Models.Base.ViewPorts;
using Alsaren.Models.FourDMode;
using Alsaren.Models.IO.Storage.Vid;
using Alsaren.Models.SpecificImpl.PhysicalCoordinates;
using Alsaren.Models.TView;
using Alsaren.Stubs.Scanner;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Codec;
using Alsaren.vCloud.Common.Vid2.Visuals;
using Xunit;

namespace Alsaren.Tests
{
    [Collection("Booted")]
    public class VidRulesTests
    {
        /// <summary>
        /// Each member has a distinct value, so the test can tell which one reaches DepthEnd.
        /// </summary>
        private class MamCoordinate : IMAMPhysicalCoordinate
        {
            public double SweepSpeed => 1;
            public double Max => 2;
            public double Min => 3;
            public double DepthStart => 4;
            public double DepthEnd => 5;
        }

        private class TView : ITViewFunction
        {
            /// <summary>
            /// With tissue TView on, a phased probe's default coordinate becomes the linear TV one.
            /// </summary>
            public bool TissueTViewOn => true;
        }

        /// <summary>
        /// Encodes a 4 x 4 bitmap, fills it from a scan image holding only this visual, and returns
        /// the one visual it describes.
        /// </summary>
        private static AlsarenVisual Describe(Visual visual)
        {
            var scanImage = new ScanImage();
            scanImage.Visuals.Add(visual);
            using (var bitmap = new Bitmap(4, 4))
            {
                var image = new AlsarenImageEncoder(1, 1).Encode(bitmap);
                image.FillCurrentVisuals(scanImage);
                return image.Visuals.Single();
            }
        }

        private static Visual NewVisual(ITissue tissue, ProbePhysicalEnum physical = ProbePhysicalEnum.Convex)
        {
            var visual = new Visual { Tissue = tissue, ActiveMode = tissue, Probe = new Probe { Name = "P", ProbePhysical = physical } };
            visual.Modes.Add(tissue);
            return visual;
        }

        private static VisualArea Area(VisualAreaTypeEnum type, IPhysicalCoordinate physical, bool zoom = false, bool associate = false, bool visible = true)
        {
            return new VisualArea
            {
                VisualAreaType = type, IsZoomArea = zoom, IsAssociateArea = associate, IsVisible = visible,
                ViewPort = new ViewPort { Physical = physical, IsFlipHorizontal = true, Region = new DRect(new DPoint(1, 2), new DPoint(5, 8)) }
            };
        }

        [Fact]
        public void ModesAreClassedByTheirKindAndPre3DCountsAsTissue()
        {
            var player = new CinePlayer(25, 10);
            var visual = NewVisual(new TissueMode());
            // A 3D mode in pre-3D counts as B, a 3D mode outside it as FourD, and strain rate maps
            // to UNDEFINED.
            visual.Modes.AddRange(new IMode[] { new ColorMMode(), new ColorMode(), new PwMode(), new MMode(), new ThreeDMode(player) { InPre3D = true }, new ThreeDMode(player), new StrainRateMode() });
            visual.ActiveMode = new ThreeDMode(player);

            var described = Describe(visual);

            Assert.Equal(new[] { AlsarenModeType.B, AlsarenModeType.CM, AlsarenModeType.C, AlsarenModeType.P, AlsarenModeType.M, AlsarenModeType.B, AlsarenModeType.FourD, AlsarenModeType.UNDEFINED },
                described.Modes.Select(m => m.Type).ToArray());
            Assert.Equal("CM mode", described.Modes.ElementAt(1).DisplayName);
            Assert.Equal(AlsarenModeType.FourD, described.ActiveModeType);
        }

        [Fact]
        public void DisplayModesAndReferenceAreasMap()
        {
            var displayModes = new Dictionary<DisplayModeEnum, AlsarenDisplayMode>
            {
                { DisplayModeEnum.BDScreen, AlsarenDisplayMode.BBig_Dual }, { DisplayModeEnum.BigDual, AlsarenDisplayMode.Big_Dual }, { DisplayModeEnum.Dual, AlsarenDisplayMode.Dual },
                { DisplayModeEnum.Quad, AlsarenDisplayMode.Quad }, { DisplayModeEnum.Single, AlsarenDisplayMode.Single }, { DisplayModeEnum.SSDual, AlsarenDisplayMode.SS_Dual }, { DisplayModeEnum.TView, AlsarenDisplayMode.TView }
            };
            foreach (var pair in displayModes)
            {
                var visual = NewVisual(new TissueMode());
                visual.DisplayMode = pair.Key;
                Assert.Equal(pair.Value, Describe(visual).DisplayMode);
            }

            var indicators = new[] { AlsarenVisualIndicator.B, AlsarenVisualIndicator.DCW, AlsarenVisualIndicator.M, AlsarenVisualIndicator.DPW };
            foreach (var area in new[] { ReferenceAreaEnum.B, ReferenceAreaEnum.CW, ReferenceAreaEnum.M, ReferenceAreaEnum.PW })
            {
                var visual = NewVisual(new TissueMode());
                visual.AreaIndicator = area;
                // The index assumes the four ReferenceAreaEnum members are 0 to 3 in this order.
                Assert.Equal(indicators[(int)area], Describe(visual).Indicator);
            }
        }

        [Fact]
        public void AreasGetTheirTypeAndPhysicalCoordinate()
        {
            var visual = NewVisual(new TissueMode());
            visual.Areas.AddRange(new[]
            {
                Area(VisualAreaTypeEnum.TissueArea, new ConvexTVTissuePhysicalCoordinate { DepthEnd = 10, ZeroRadius = 3, OriginalZeroRadius = 4, OriginalRocx = 5 }),
                Area(VisualAreaTypeEnum.TissueArea, new LinearTissuePhysicalCoordinate { DepthEnd = 99 }),
                Area(VisualAreaTypeEnum.TissueArea, new LinearTVTissuePhysicalCoordinate { DepthEnd = 6, ZeroRadius = 2 }, zoom: true),
                Area(VisualAreaTypeEnum.TissueArea, new LinearTissuePhysicalCoordinate { DepthEnd = 7, Steer = 15 }, zoom: true, associate: true),
                Area(VisualAreaTypeEnum.DispersionArea, new DopplerPhysicalCoordinate { BaseLine = 0.5 }),
                Area(VisualAreaTypeEnum.DispersionArea, null, zoom: true),
                Area(VisualAreaTypeEnum.DispersionArea, null, associate: true),
                Area(VisualAreaTypeEnum.CW, null),
                Area(VisualAreaTypeEnum.M, new TissueTimeMotionPhysicalCoordiante { DepthStart = 1, DepthEnd = 9 }),
                Area(VisualAreaTypeEnum.PW, null),
                Area(VisualAreaTypeEnum.MAM, new MamCoordinate()),
                Area(VisualAreaTypeEnum.PWV, new PwvPhysicalCoordinate { DepthEnd = 8 }),
                Area(VisualAreaTypeEnum.FourDTissue, null),
                Area(VisualAreaTypeEnum.TissueArea, null, zoom: true, visible: false)
            });

            var described = (Alsaren2DVisual)Describe(visual);

            // Assert.Equal compares order too, so the keys follow the order of the areas. Only the
            // first area of each type is kept: B carries the values of the first tissue area, and
            // DepthEnd 99 never appears.
            Assert.Equal(new[] { AlsarenVisualAreaType.B, AlsarenVisualAreaType.B_ZOOM, AlsarenVisualAreaType.BDISPLAY, AlsarenVisualAreaType.P, AlsarenVisualAreaType.P_ZOOM, AlsarenVisualAreaType.PDISPLAY,
                AlsarenVisualAreaType.DCW, AlsarenVisualAreaType.M, AlsarenVisualAreaType.DPW, AlsarenVisualAreaType.MAM, AlsarenVisualAreaType.PWV }, described.PhysicalCoordinates.Keys);
            Assert.Equal(described.PhysicalCoordinates.Keys, described.LogicalCoordinates.Keys);
            var tv = (AlsarenConvexTVTissuePhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.B];
            Assert.Equal(new[] { 10d, 3, 4, 5 }, new[] { tv.DepthEnd, tv.ZeroRadius, tv.OriginalZeroRadius, tv.OriginalRocx });
            Assert.Equal(2, ((AlsarenLinearTVTissuePhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.B_ZOOM]).ZeroRadius);
            Assert.Equal(15, ((AlsarenLinearTissuePhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.BDISPLAY]).Steer);
            Assert.Equal(0.5, ((AlsarenDopplerPhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.P]).BaseLine);
            var m = (AlsarenTissueTimeMotionPhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.M];
            Assert.Equal(new[] { 1d, 9 }, new[] { m.DepthStart, m.DepthEnd });
            Assert.Equal(5, ((AlsarenMAMPhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.MAM]).DepthEnd);
            Assert.Equal(8, ((AlsarenPWVPhysicalCoordinate)described.PhysicalCoordinates[AlsarenVisualAreaType.PWV]).DepthEnd);
            var logical = described.LogicalCoordinates[AlsarenVisualAreaType.B];
            Assert.True(logical.FlipHorizontal);
            // The region (1, 2) to (5, 8) gives a width of 4 and a height of 6.
            Assert.Equal(new[] { 1d, 2, 4, 6 }, new[] { logical.Region.X, logical.Region.Y, logical.Region.Width, logical.Region.Height });

            // An area without a known physical coordinate gets the empty default of the probe.
            var defaults = (Alsaren2DVisual)Describe(visual);
            // A convex probe defaults to the plain convex coordinate, with the logical X in
            // pixels.
            Assert.IsType<AlsarenConvexTissuePhysicalCoordinate>(defaults.PhysicalCoordinates[AlsarenVisualAreaType.DCW]);
            Assert.Equal(AlsarenUnit.Pixel, defaults.LogicalCoordinates[AlsarenVisualAreaType.DCW].XUnit);
            // A phased probe with tissue TView on defaults to the linear TV coordinate instead.
            var linear = NewVisual(new TissueMode(), ProbePhysicalEnum.Phased);
            linear.SupportedFunctions["TViewFunction"] = new TView();
            linear.Areas.Add(Area(VisualAreaTypeEnum.CW, null));
            Assert.IsType<AlsarenLinearTVTissuePhysicalCoordinate>(((Alsaren2DVisual)Describe(linear)).PhysicalCoordinates[AlsarenVisualAreaType.DCW]);
        }

        [Fact]
        public void ThreeDVisualListsItsVisibleAreas()
        {
            var visual = NewVisual(new ThreeDMode(new CinePlayer(25, 10)));
            visual.Areas.Add(new Tissue3DArea { Indicator = VisualAreaIndicator.MPR_A, Bounds = new DRect(new DPoint(10, 20), new DPoint(110, 70)), CmPerPixel = 0.1 });
            visual.Areas.Add(new Tissue3DArea { Indicator = VisualAreaIndicator.VR });
            visual.Areas.Add(new Tissue3DArea { Indicator = VisualAreaIndicator.UNDEFINED });
            visual.Areas.Add(Area(VisualAreaTypeEnum.TissueArea, null));
            visual.Areas.Add(new Tissue3DArea { IsVisible = false });
            visual.Areas.Add(new Tissue3DArea { VisualAreaType = VisualAreaTypeEnum.FourDTissue });

            // Six areas give four entries.
            var areas = ((Alsaren3DVisual)Describe(visual)).Tissue3DAreas.ToList();

            Assert.Equal(new[] { AlsarenAreaIndicator.MPR_A, AlsarenAreaIndicator.B, AlsarenAreaIndicator.UNDEFINED, AlsarenAreaIndicator.B }, areas.Select(a => a.Indicator).ToArray());
            // Bounds (10, 20) to (110, 70) give 100 x 50.
            Assert.Equal(new[] { 10d, 20, 100, 50, 0.1 }, new[] { areas[0].Bounds.X, areas[0].Bounds.Y, areas[0].Bounds.Width, areas[0].Bounds.Height, areas[0].CmPerPixel });
            // The plain tissue area carries no bounds, so its width is 0.
            Assert.Equal(0, areas[3].Bounds.Width);
        }

        [Fact]
        public void CineVisitorRangeFollowsTheStateAndMode()
        {
            // Describes the range the cine visitor is asked for. The customized frames 2 and 8
            // bound a frozen cine.
            string Request(BaseState state, double span, Action<Visual, CinePlayer> setup = null, int maxStoreFrames = 600)
            {
                var player = new CinePlayer(25, 250, maxStoreFrames) { CustomizedStartFrame = new CineFrame(2), CustomizedEndFrame = new CineFrame(8) };
                var visual = NewVisual(new TissueMode());
                visual.CinePlayer = player;
                setup?.Invoke(visual, player);
                VidStorage.InitializeCineVisitor(visual, state, span);
                return player.VisitorRequests.Single();
            }

            // Live takes the last span ending at 9.96: 9.96 - 4 = 5.96, and a span of 20 is
            // clamped to start at 0.
            Assert.Equal("5.96-9.96 ratio 1 Live cycles 1 mam False", Request(VisualStates.Live, 4));
            Assert.Equal("0-9.96 ratio 1 Live cycles 1 mam False", Request(VisualStates.Live, 20));
            // A frozen cine ends at the customized end 8. It starts at 8 - 4 = 4, or at the
            // customized start 2 when the span reaches past it.
            Assert.Equal("4-8 ratio 1 FreezedCine cycles 1 mam False", Request(VisualStates.FreezedCine, 4));
            Assert.Equal("2-8 ratio 1 FreezedCine cycles 1 mam False", Request(VisualStates.FreezedCine, 10));
            // A frozen single frame and a 4D mode both take the whole customized range 2 to 8.
            Assert.Equal("2-8 ratio 1 FreezedSingle cycles 1 mam False", Request(VisualStates.FreezedSingle, 4));
            Assert.Equal("2-8 ratio 1 FreezedCine cycles 1 mam False", Request(VisualStates.FreezedCine, 4, (v, p) => v.ActiveMode = new FourDMode(p)));
            // An auto-cine STIC mode, or a strain rate mode in the list, asks for 10 cycles.
            Assert.Equal("4-8 ratio 1 FreezedCine cycles 10 mam False", Request(VisualStates.FreezedCine, 4, (v, p) => v.ActiveMode = new SticMode(p) { Auto3DCine = true }));
            Assert.Equal("4-8 ratio 1 FreezedCine cycles 10 mam False", Request(VisualStates.FreezedCine, 4, (v, p) => v.Modes.Add(new StrainRateMode())));
            Assert.Equal("4-8 ratio 1 FreezedCine cycles 1 mam True", Request(VisualStates.FreezedCine, 4, (v, p) => v.TimeMotion = new MultiAngleMMode(true)));
            // Capping the stored frames at 10 gives a ratio of 2.5.
            Assert.Equal("4-8 ratio 2.5 FreezedCine cycles 1 mam False", Request(VisualStates.FreezedCine, 4, maxStoreFrames: 10));
            // A live auto-cine 3D mode is requested as FreezedCine over the whole 0 to 9.96.
            Assert.Equal("0-9.96 ratio 1 FreezedCine cycles 1 mam False", Request(VisualStates.Live, 4, (v, p) => v.ActiveMode = new ThreeDMode(p) { Auto3DCine = true }));
            // A visual without a cine player throws.
            Assert.Throws<Exception>(() => VidStorage.InitializeCineVisitor(NewVisual(new TissueMode()), VisualStates.Live, 4));
        }
    }
}
