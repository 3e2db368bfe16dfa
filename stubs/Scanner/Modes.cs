// Stand-in for the scanner's imaging engine: the scan modes a visual works in.
using Alsaren.Models.Base;
using Alsaren.Models.Base.Functions;
using Alsaren.Models.Base.Modes;

namespace Alsaren.Stubs.Scanner
{
    public class Mode : IMode
    {
        public Mode(string name)
        {
            Name = name;
            Meta = new ModeMeta(name + " mode");
        }

        public string Name { get; }

        public ModeMeta Meta { get; }
    }

    public class TissueMode : Mode, ITissue
    {
        public TissueMode(string name = "B") : base(name)
        {
        }
    }

    public class ColorMode : Mode, IFlow
    {
        public ColorMode() : base("C")
        {
        }
    }

    public class ColorMMode : Mode, IFlowM
    {
        public ColorMMode() : base("CM")
        {
        }
    }

    public class PwMode : Mode, IDopplerTimeMotion
    {
        public PwMode() : base("PW")
        {
        }
    }

    public class MMode : Mode, ITissueTimeMotion
    {
        public MMode(string name = "M") : base(name)
        {
        }
    }

    public class StrainRateMode : Mode, IStrainRateTimeMotion
    {
        public StrainRateMode() : base("SR")
        {
        }
    }

    public class MultiAngleMMode : MMode, IMultiAngleM, IMultiAngleMFunction
    {
        public MultiAngleMMode(bool mamOn) : base("MAM")
        {
            MamOn = mamOn;
        }

        public bool MamOn { get; set; }

        public IMultiAngleMFunction Function => this;
    }

    /// <summary>
    /// A 3D tissue mode; its auto cine visitor replays the player's whole buffer.
    /// </summary>
    public class ThreeDMode : TissueMode, I3D, IRenderDispatcherWait
    {
        private readonly CinePlayer _player;

        public ThreeDMode(CinePlayer player, string name = "3D") : base(name)
        {
            _player = player;
        }

        public bool InPre3D { get; set; }

        public bool Auto3DCine { get; set; }

        public IRenderDispatcherWait CreateRenderDispatcherWait(ITissue tissue)
        {
            return this;
        }

        public ICineVisitor CreateCineVisitor(IRenderDispatcherWait wait)
        {
            return _player.CreateCineVisitor(_player.StartFrame.Timestamp, _player.EndFrame.Timestamp, 1, VisualStates.FreezedCine, 1, false);
        }
    }

    public class FourDMode : ThreeDMode, I4D
    {
        public FourDMode(CinePlayer player) : base(player, "4D")
        {
        }
    }

    public class SticMode : ThreeDMode, IStic
    {
        public SticMode(CinePlayer player) : base(player, "STIC")
        {
        }
    }
}
