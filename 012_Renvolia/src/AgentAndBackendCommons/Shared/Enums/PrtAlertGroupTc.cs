/*
 * Alert group numbers; 2 and 19 to 29 are not declared. Values 5, 8, 9, 10, 11, 13, 15 and 18
 * equal the hundreds of PrtAlertCodeTc blocks, for example Input 8 for codes 801 to 813.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtAlertGroupTc : int
    {
        Other = 1,

        HostResourcesMIBStorageTable = 3,

        HostResourcesMIBDeviceTable = 4,

        GeneralPrinter = 5,

        Cover = 6,

        Localization = 7,

        Input = 8,

        Output = 9,

        Marker = 10,

        MarkerSupplies = 11,

        MarkerColorant = 12,

        MediaPath = 13,

        Channel = 14,

        Interpreter = 15,

        ConsoleDisplayBuffer = 16,

        ConsoleLights = 17,

        Alert = 18,

        FinDevice = 30,

        FinSupply = 31,

        FinSupplyMediaInput = 32,

        FinAttribute = 33,
    }
}
