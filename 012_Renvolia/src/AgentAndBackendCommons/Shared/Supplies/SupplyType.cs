/*
 * Supply types in a contiguous block from Other 1 to Covers 34, then a second block from 100 to
 * 105. No member is 0, so default(SupplyType) is unnamed, and Unknown is 2.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum SupplyType : int
    {
        Other = 1,

        Unknown = 2,

        Toner = 3,

        WasteToner = 4,

        Ink = 5,

        InkCartridge = 6,

        InkRibbon = 7,

        WasteInk = 8,

        Opc = 9,

        Developer = 10,

        FuserOil = 11,

        SolidWax = 12,

        RibbonWax = 13,

        WasteWax = 14,

        Fuser = 15,

        CoronaWire = 16,

        FuserOilWick = 17,

        CleanerUnit = 18,

        FuserCleaningPad = 19,

        TransferUnit = 20,

        TonerCartridge = 21,

        FuserOiler = 22,

        Water = 23,

        WasteWater = 24,

        GlueWaterAdditive = 25,

        WastePaper = 26,

        BindingSupply = 27,

        BandingSupply = 28,

        StitchingWire = 29,

        ShrinkWrap = 30,

        PaperWrap = 31,

        Staples = 32,

        Inserts = 33,

        Covers = 34,

        /// <summary>
        /// The second block starts at 100; values 35 to 99 have no names.
        /// </summary>
        InkBottle = 100,

        InkPrinthead = 101,

        Photoconductor = 102,

        TransferModule = 103,

        WasteTonerBox = 104,

        HolepunchBox = 105
    }
}
