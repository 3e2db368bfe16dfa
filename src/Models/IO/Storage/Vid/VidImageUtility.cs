/*
 * Converts live scan state into Alsaren model objects. FillCurrentVisuals walks each current
 * visual of an IScanImage and picks a 2D or 3D visual shape from its tissue. It then uses the
 * private mappers to turn display mode, indicator, area types, viewport coordinates and working
 * modes into Alsaren enums and objects. When a source value has no mapping, the mappers fall back
 * to B, UNDEFINED, LINEAR, null or zero-filled placeholders, and FillCurrentVisuals swaps a null
 * physical coordinate for those placeholders. The two public extension methods convert a probe or
 * an application on their own.
 */
using System;
using Alsaren.DataTypes;
using Alsaren.Infrastructure;
using Alsaren.Models.Base;
using Alsaren.Models.Base.Functions;
using Alsaren.Models.Base.Modes;
using Alsaren.Models.Base.ProbeAndApplications;
using Alsaren.Models.Base.ViewPorts;
using Alsaren.Models.Base.Visuals;
using Alsaren.Models.Base.VisualAreas;
using Alsaren.Models.FourDMode;
using Alsaren.Models.SpecificImpl.PhysicalCoordinates;
using Alsaren.Models.TView;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Visuals;

namespace Alsaren.Models.IO.Storage.Vid {
    public static class VidImageUtility {
        #region provate method

        /// <summary>
        /// Converts the element's origin and the point (ActualWidth, ActualHeight) to screen
        /// coordinates and builds the rectangle from those two corners; any exception is logged and
        /// DRect.Empty is returned instead of throwing.
        /// </summary>
        private static DRect GetScreenRegion(IFrameworkElement element) {
            try {
                var winPoint = new DPoint();
                winPoint = element.PointToScreen(winPoint);
                var winSize = new DPoint(element.ActualWidth, element.ActualHeight);
                winSize = element.PointToScreen(winSize);
                return new DRect(winPoint, winSize);
            } catch (Exception ex) {
                Logger.WriteLineError("GetScreenRegion failed, ex:{0}.", ex);
            }
            return DRect.Empty;
        }

        /// <summary>
        /// The order of the checks matters: a mode that is IThreeD and past pre-3D is reported as
        /// FourD before any other test, while a 3D mode still in pre-3D falls through to the later
        /// checks; IFlowM is tested before IFlow, so a mode matching both becomes CM. A null or
        /// unmatched mode gives UNDEFINED, because `is` is false for null.
        /// </summary>
        private static AlsarenModeType GetAlsarenModeType(IMode mode) {
            if (mode is IThreeD threeD && !threeD.InPre3D) {
                return AlsarenModeType.FourD;
            } if (mode is ITissue) {
                return AlsarenModeType.B;
            } if (mode is IFlowM) {
                return AlsarenModeType.CM;
            } if (mode is IFlow) {
                return AlsarenModeType.C;
            } if (mode is IDopplerTimeMotion) { 
                return AlsarenModeType.P;
            } if (mode is ITissueTimeMotion) {
                return AlsarenModeType.M;
            }
            return AlsarenModeType.UNDEFINED;
        }

        /// <summary>
        /// One-to-one mapping of the visual's display mode; BDScreen becomes BBig_Dual, and any
        /// value not listed gives UNDEFINED.
        /// </summary>
        private static AlsarenDisplayMode GetAlsarenDisplayMode(IVisual visual) {
            switch (visual.DisplayMode) {
                case Enums.DisplayModeEnum.BDScreen:
                    return AlsarenDisplayMode.BBig_Dual;
                case Enums.DisplayModeEnum.BigDual:
                    return AlsarenDisplayMode.Big_Dual;
                case Enums.DisplayModeEnum.Dual:
                    return AlsarenDisplayMode.Dual;
                case Enums.DisplayModeEnum.Quad:
                    return AlsarenDisplayMode.Quad;
                case Enums.DisplayModeEnum.Single:
                    return AlsarenDisplayMode.Single;
                case Enums.DisplayModeEnum.SSDual:
                    return AlsarenDisplayMode.SS_Dual;
                case Enums.DisplayModeEnum.TView:
                    return AlsarenDisplayMode.TView;
                default:
                    return AlsarenDisplayMode.UNDEFINED;
            }
        }

        /// <summary>
        /// CW and PW map to DCW and DPW; unlike the display-mode mapping, an unlisted reference
        /// area falls back to B rather than UNDEFINED.
        /// </summary>
        private static AlsarenVisualIndicator GetAlsarenVisualIndicator(IVisual visual) {
            switch (visual.AreaIndicator) {
                case Enums.ReferenceAreaEnum.B:
                    return AlsarenVisualIndicator.B;
                case Enums.ReferenceAreaEnum.CW:
                    return AlsarenVisualIndicator.DCW;
                case Enums.ReferenceAreaEnum.M:
                    return AlsarenVisualIndicator.M;
                case Enums.ReferenceAreaEnum.PW:
                    return AlsarenVisualIndicator.DPW;
                default:
                    return AlsarenVisualIndicator.B;
            }
        }

        /// <summary>
        /// An explicit UNDEFINED indicator is kept as UNDEFINED, but any other unlisted indicator
        /// is reported as B.
        /// </summary>
        private static AlsarenAreaIndicator GetAlsarenAreaIndicator(Tissue3DArea area) {
            switch (area.Indicator) {
                case VisualAreaIndicator.MPR_A:
                    return AlsarenAreaIndicator.MPR_A;
                case VisualAreaIndicator.MPR_B:
                    return AlsarenAreaIndicator.MPR_B;
                case VisualAreaIndicator.MPR_C:
                    return AlsarenAreaIndicator.MPR_C;
                case VisualAreaIndicator.B:
                    return AlsarenAreaIndicator.B;
                case VisualAreaIndicator.UNDEFINED:
                    return AlsarenAreaIndicator.UNDEFINED;
                default:
                    return AlsarenAreaIndicator.B;
            }
        }

        /// <summary>
        /// Tissue and dispersion areas split three ways, with the associate flag checked first: an
        /// associate area becomes BDISPLAY or PDISPLAY whatever its zoom flag, and otherwise the
        /// zoom flag picks B_ZOOM or P_ZOOM. Unlisted area types fall back to B. FillCurrentVisuals
        /// filters out FourDTissue areas before calling this, so the FourD case is not reached from
        /// there.
        /// </summary>
        private static AlsarenVisualAreaType GetAlsarenVisualArea(IVisualArea visualArea) {
            switch (visualArea.VisualAreaType) {
                case Enums.VisualAreaTypeEnum.TissueArea: {
                        if (visualArea.IsAssociateArea) {
                            return AlsarenVisualAreaType.BDISPLAY;
                        } else {
                            return visualArea.IsZoomArea ? AlsarenVisualAreaType.B_ZOOM : AlsarenVisualAreaType.B;
                        }
                    }
                case Enums.VisualAreaTypeEnum.FourDTissue:
                    return AlsarenVisualAreaType.FourD;
                case Enums.VisualAreaTypeEnum.CW:
                    return AlsarenVisualAreaType.DCW;
                case Enums.VisualAreaTypeEnum.DispersionArea: {
                        if (visualArea.IsAssociateArea) {
                            return AlsarenVisualAreaType.PDISPLAY;
                        } else {
                            return visualArea.IsZoomArea ? AlsarenVisualAreaType.P_ZOOM : AlsarenVisualAreaType.P;
                        }
                    }

                case Enums.VisualAreaTypeEnum.M:
                    return AlsarenVisualAreaType.M;
                case Enums.VisualAreaTypeEnum.PW:
                    return AlsarenVisualAreaType.DPW;
                case Enums.VisualAreaTypeEnum.MAM:
                    return AlsarenVisualAreaType.MAM;
                case Enums.VisualAreaTypeEnum.PWV:
                    return AlsarenVisualAreaType.PWV;
                default:
                    return AlsarenVisualAreaType.B;
            }
        }

        /// <summary>
        /// Copies the flip flags, the axis units and the viewport region's corners; the rect is
        /// built from the top-left and bottom-right points, so no width or height is computed here.
        /// </summary>
        private static AlsarenLogicalCoordinate GetAlsarenLogicalCoordinate(IVisualArea visualArea) {
            var isFlipHorizontal = visualArea.ViewPort.IsFlipHorizontal;
            var isFlipVertical = visualArea.ViewPort.IsFlipVertical;
            var horizontalUnit = visualArea.ViewPort.XUnit;
            var verticalUnit = visualArea.ViewPort.YUnit;
            var left = visualArea.ViewPort.Region.Left;
            var top = visualArea.ViewPort.Region.Top;
            var right = visualArea.ViewPort.Region.Right;
            var bottom = visualArea.ViewPort.Region.Bottom;
            var rect = new AlsarenRect(new AlsarenPoint(left, top), new AlsarenPoint(right, bottom));
            return new AlsarenLogicalCoordinate(isFlipHorizontal, isFlipVertical, rect, horizontalUnit, verticalUnit);
        }

        /// <summary>
        /// The type tests run in order and the first match wins, which is why the TV tissue types
        /// are tested before the plain convex and linear ones. Returns null for a null physical
        /// coordinate or for any type not listed, and FillCurrentVisuals then substitutes
        /// placeholders.
        /// </summary>
        private static AlsarenPhysicalCoordinate GetAlsarenPhysicalCoordinte(IVisualArea visualArea) {
            var physical = visualArea.ViewPort.Physical;
            if (physical is ConvexTVTissuePhysicalCoordinate) {//扇形TVTissue
                var tission = physical as ConvexTVTissuePhysicalCoordinate;
                var depthEnd = tission.DepthEnd;
                var depthStart = tission.DepthStart;
                var width = tission.Width;
                var beamPosition = tission.BeamPosition;
                var zeroRadius = tission.ZeroRadius;
                var orginalRocx = tission.OriginalRocx;
                var orginalZeorRadius = tission.OriginalZeroRadius;
                // The constructor gets zero radius, then original zero radius, then original rocx,
                // an order that differs from the order the values are read above.
                return new AlsarenConvexTVTissuePhysicalCoordinate(depthEnd, depthStart, width, beamPosition, zeroRadius,
                    orginalZeorRadius,orginalRocx);
            } if (physical is LinearTVTissuePhysicalCoordinate) {//线阵TVTissue
                var tission = physical as LinearTVTissuePhysicalCoordinate;
                var depthEnd = tission.DepthEnd;
                var depthStart = tission.DepthStart;
                var width = tission.Width;
                var beamPosition = tission.BeamPosition;
                var zeroRadius = tission.ZeroRadius;
                return new AlsarenLinearTVTissuePhysicalCoordinate(depthEnd, depthStart, width, beamPosition, zeroRadius);
            } if (physical is ConvexTissuePhysicalCoordinate) {//扇形 tissue
                var tissue = physical as ConvexTissuePhysicalCoordinate;
                var depthEnd = tissue.DepthEnd;
                var depthStart = tissue.DepthStart;
                var width = tissue.Width;
                var beamposition = tissue.BeamPosition;
                var zeroRadius = tissue.ZeroRadius;
                return new AlsarenConvexTissuePhysicalCoordinate(depthEnd, depthStart, width, beamposition, zeroRadius);
            }
            if (physical is LinearTissuePhysicalCoordinate) {//线阵 tissue
                var tissue = physical as LinearTissuePhysicalCoordinate;
                var depthEnd = tissue.DepthEnd;
                var depthStart = tissue.DepthStart;
                var width = tissue.Width;
                var beamposition = tissue.BeamPosition;
                var steer = tissue.Steer;
                // In the linear tissue form the fifth argument is the steer value, where the
                // convex forms pass zero radius.
                return new AlsarenLinearTissuePhysicalCoordinate(depthEnd, depthStart, width, beamposition, steer);
            } if (physical is DopplerPhysicalCoordinate) {//doppler
                var doppler = physical as DopplerPhysicalCoordinate;
                var sweepSpeed = doppler.SweepSpeed;
                var scaleMax = doppler.Max;
                var scaleMin = doppler.Min;
                var baseLine = doppler.BaseLine;
                // The Doppler form carries no depth; only sweep speed, the two scale bounds and
                // the baseline are kept.
                return new AlsarenDopplerPhysicalCoordinate(sweepSpeed, scaleMax, scaleMin, baseLine);
            } 
            if (physical is TissueTimeMotionPhysicalCoordiante) {//M
                var tissueTimemotion = physical as TissueTimeMotionPhysicalCoordiante;
                var sweepSpeed = tissueTimemotion.SweepSpeed;
                var scaleMax = tissueTimemotion.Max;
                var scaleMin = tissueTimemotion.Min;
                var depthEnd = tissueTimemotion.DepthEnd;
                var depthStart = tissueTimemotion.DepthStart;
                // The time-motion forms (M, MAM and PWV) take depthStart before depthEnd, the
                // reverse of the tissue constructors above, which take depthEnd first.
                return new AlsarenTissueTimeMotionPhysicalCoordinate(sweepSpeed, scaleMax, scaleMin, depthStart, depthEnd);
            } if (physical is IMAMPhysicalCoordinate) {//IMAM
                var imam = physical as IMAMPhysicalCoordinate;
                var sweepSpeed = imam.SweepSpeed;
                var scaleMax = imam.Max;
                var scaleMin = imam.Min;
                var depthEnd = imam.DepthEnd;
                var depthStart = imam.DepthStart;
                return new AlsarenMAMPhysicalCoordinate(sweepSpeed, scaleMax, scaleMin, depthStart, depthEnd);
            } if (physical is PwvPhysicalCoordinate) {
                //TVI PWV
                var pwv = physical as PwvPhysicalCoordinate;
                var sweepSpeed = pwv.SweepSpeed;
                var scaleMax = pwv.Max;
                var scaleMin = pwv.Min;
                var depthEnd = pwv.DepthEnd;
                var depthStart = pwv.DepthStart;
                return new AlsarenPWVPhysicalCoordinate(sweepSpeed, scaleMax, scaleMin, depthStart, depthEnd);
            }
            return null;
        }

        /// <summary>
        /// Copies the bounds and the cm-per-pixel value, maps the indicator, and always sets the
        /// extra point to (0, 0).
        /// </summary>
        private static AlsarenTissue3DArea GetAlsarenTissue3DArea(Tissue3DArea area) {
            var x = area.Bounds.X;
            var y = area.Bounds.Y;
            var width = area.Bounds.Width;
            var height = area.Bounds.Height;
            var cmPerPixel = area.CmPerPixel;
            var indicator = GetAlsarenAreaIndicator(area);
            return new AlsarenTissue3DArea(new AlsarenRect(x, y, width, height), cmPerPixel, new AlsarenPoint(0, 0), indicator);
        }

        /// <summary>
        /// Builds the zero-filled placeholder used when an area's physical coordinate has no
        /// mapping. A convex probe gives the convex forms; a null probe or any other probe type
        /// gives the linear forms. Both branches return a tissue coordinate, so even a Doppler or M
        /// area gets a tissue-shaped placeholder.
        /// </summary>
        private static AlsarenPhysicalCoordinate GetDefaultAlsarenPhysicalCoordinate(IVisual visual) {
            // The lookup result is cast with `as`, so a missing entry and an entry of another type
            // both leave tviewFunction null, and TView then counts as off.
            var tviewFunction = visual.SupportedFunctions.TryGetItem("TViewFunction") as ITViewFunction;
            bool isTViewOn = tviewFunction != null && tviewFunction.TissueTViewOn;
            if (visual.Probe != null && visual.Probe.ProbePhysical == ProbePhysicalEnum.Convex) {
               
                return isTViewOn ? new AlsarenConvexTVTissuePhysicalCoordinate(0, 0, 0, 0, 0, 0,0) :
                    new AlsarenConvexTissuePhysicalCoordinate(0, 0, 0, 0, 0); 
            } else {
                return isTViewOn ? new AlsarenLinearTVTissuePhysicalCoordinate(0, 0, 0, 0, 0) :
                    new AlsarenLinearTissuePhysicalCoordinate(0, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Placeholder with no flipping, an all-zero rect and pixel units on both axes.
        /// </summary>
        private static AlsarenLogicalCoordinate GetDefaultAlsarenLogicalCoordinate() {
            return new AlsarenLogicalCoordinate(false, false, new AlsarenRect(0, 0, 0, 0), AlsarenUnit.Pixel, AlsarenUnit.Pixel);
        }

        /// <summary>
        /// Placeholder 3D area with an all-zero rect, zero cm per pixel, a (0, 0) point and
        /// indicator B.
        /// </summary>
        private static AlsarenTissue3DArea GetDefaultAlsarenTissue3DArea() {

            return new AlsarenTissue3DArea(new AlsarenRect(0, 0, 0, 0), 0, new AlsarenPoint(0, 0),
                AlsarenAreaIndicator.B);
        }


        #endregion

        #region public method

        /// <summary>
        /// Convex, Linear and Array3D map directly, and any other physical kind falls back to
        /// LINEAR. The probe must not be null, because ProbePhysical is read from it without a
        /// check.
        /// </summary>
        public static AlsarenProbeType GetAlsarenProbeType(this IProbe probe) {
            if (probe.ProbePhysical == ProbePhysicalEnum.Convex) {
                return AlsarenProbeType.CONVEX;
            } if (probe.ProbePhysical == ProbePhysicalEnum.Linear) {
                return AlsarenProbeType.LINEAR;
            } if(probe.ProbePhysical == ProbePhysicalEnum.Array3D) {
                return AlsarenProbeType.THREED;
            }
            return AlsarenProbeType.LINEAR;
        }

        /// <summary>
        /// Passes id, name, category and the user-defined flag straight to the constructor, except
        /// that a null OriginalId is replaced by an empty string.
        /// </summary>
        public static AlsarenApplication GetAlsarenApplication(this ApplicationInfo application) {
            return new AlsarenApplication(application.Id, application.OriginalId?? string.Empty, application.Name,
                application.CategoryName, application.IsUserDefined);
        }
        #endregion
        /// <summary>
        /// Adds one AlsarenVisual per current visual. A visual whose tissue is 3D and past pre-3D
        /// becomes a 3D visual, and every other visual becomes a 2D visual.
        /// </summary>
        public static void FillCurrentVisuals(this AlsarenImage alsarenImage, IScanImage scanImage) {
            // Each entry of CurrentVisuals appends exactly one visual to alsarenImage.Visuals, in
            // enumeration order; the list is never cleared here, so calling this twice on the same
            // image duplicates the visuals.
            foreach (var visualPair in scanImage.CurrentVisuals) {
                AlsarenVisual currentVisual;
                var threeD = visualPair.Value.Tissue as IThreeD;
                // Same condition that GetAlsarenModeType uses for FourD: a null or non-3D tissue,
                // or a 3D tissue still in pre-3D, produces a 2D visual.
                if (threeD == null || threeD.InPre3D) {
                    var twoDvisual = new Alsaren2DVisual();
                    foreach (var visualArea in visualPair.Value.VisualAreas) {
                        // FourDTissue areas and hidden areas add nothing to the 2D visual.
                        if(visualArea.VisualAreaType != Enums.VisualAreaTypeEnum.FourDTissue && visualArea.IsVisible) {
                            var visualAreaType = GetAlsarenVisualArea(visualArea);
                            var physicalState = GetAlsarenPhysicalCoordinte(visualArea);
                            // When the physical coordinate has no mapping, both the physical and
                            // the logical entry get placeholders, and the area's own viewport
                            // region goes unused.
                            if (physicalState == null) { 
                                // Both dictionaries are keyed by the mapped area type, so the
                                // first visible area of a type wins. For example, two visible
                                // non-zoom, non-associate tissue areas both map to B, and only the
                                // first one's coordinates are stored.
                                if (!twoDvisual.PhysicalCoordinates.ContainsKey(visualAreaType)) {
                                    twoDvisual.PhysicalCoordinates.Add(visualAreaType, GetDefaultAlsarenPhysicalCoordinate(visualPair.Value));
                                }
                                if (!twoDvisual.LogicalCoordinates.ContainsKey(visualAreaType)) {
                                    twoDvisual.LogicalCoordinates.Add(visualAreaType, GetDefaultAlsarenLogicalCoordinate());
                                }
                            } else {
                                // The two dictionaries are filled in step in both branches, so
                                // each key is either in both or in neither.
                                if (!twoDvisual.PhysicalCoordinates.ContainsKey(visualAreaType)) {
                                    twoDvisual.PhysicalCoordinates.Add(visualAreaType, physicalState);
                                }

                                if (!twoDvisual.LogicalCoordinates.ContainsKey(visualAreaType)) {
                                    twoDvisual.LogicalCoordinates.Add(visualAreaType, GetAlsarenLogicalCoordinate(visualArea));
                                }
                            }
                        
                           
                        }

                    }

                    currentVisual = twoDvisual;
                } else {
                    var threeDvisual = new Alsaren3DVisual();
                    foreach (var visualArea in visualPair.Value.VisualAreas) {
                        // Each visible non-FourD area adds one entry, so the list keeps the count
                        // and order of those areas; an area that is not a Tissue3DArea gets the
                        // placeholder instead of being skipped.
                        if (visualArea.VisualAreaType != Enums.VisualAreaTypeEnum.FourDTissue && visualArea.IsVisible) {
                            var tissue3darea = visualArea as Tissue3DArea;
                            if (tissue3darea!= null && tissue3darea.IsVisible) {
                                threeDvisual.Tissue3DAreas.Add(GetAlsarenTissue3DArea(tissue3darea));
                            } else {
                                threeDvisual.Tissue3DAreas.Add(GetDefaultAlsarenTissue3DArea());
                            }
                           
                        }
                    }

                    currentVisual = threeDvisual;
                }

                //for non-null properties
                currentVisual.DisplayMode = GetAlsarenDisplayMode(visualPair.Value);
                // Both mappers read from the source visual, so they apply the same way to 2D and
                // 3D visuals.
                currentVisual.Indicator = GetAlsarenVisualIndicator(visualPair.Value);

                // Every working mode is recorded, including modes that map to UNDEFINED.
                foreach (var mode in visualPair.Value.WorkingModes) {
                    var type = GetAlsarenModeType(mode);
                    // mode.Meta is read without a null check, so every working mode needs Meta
                    // set.
                    var alsarenMode = new AlsarenMode(mode.Name, mode.Meta.DisplayName, type);
                    currentVisual.Modes.Add(alsarenMode);
                }
                // The active mode goes through the same mapping, so a null active mode yields
                // UNDEFINED rather than throwing.
                var currentModeType = GetAlsarenModeType(visualPair.Value.ActiveMode);
                currentVisual.ActiveModeType = currentModeType;
                alsarenImage.Visuals.Add(currentVisual);
            }
        }
    }
}
