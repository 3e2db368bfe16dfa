namespace Alsaren.Enums
{
    /// <summary>
    /// Members number from zero in declaration order, so inserting one shifts every later value.
    /// </summary>
    public enum DisplayModeEnum
    {
        Single,
        Dual,
        Quad,
        BigDual,
        BDScreen,
        SSDual,
        TView
    }

    public enum ReferenceAreaEnum
    {
        B,
        CW,
        M,
        PW
    }

    public enum VisualAreaTypeEnum
    {
        TissueArea,
        FourDTissue,
        CW,
        DispersionArea,
        M,
        PW,
        MAM,
        PWV
    }
}
