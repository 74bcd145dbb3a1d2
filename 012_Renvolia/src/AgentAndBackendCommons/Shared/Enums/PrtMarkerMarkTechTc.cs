/*
 * Marking technologies, contiguous from 1 to 27 and grouped by family: electrophotographic 3 to 5,
 * impact 6 to 11, inkjet 12 to 14, thermal 16 to 19, photographic 22 to 24. Each family ends with
 * its own Other member, for example InkjetOther 14.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtMarkerMarkTechTc : int
    {
        Other = 1,

        Unknown = 2,

        ElectrophotographicLED = 3,

        ElectrophotographicLaser = 4,

        ElectrophotographicOther = 5,

        ImpactMovingHeadDotMatrix9pin = 6,

        ImpactMovingHeadDotMatrix24pin = 7,

        ImpactMovingHeadDotMatrixOther = 8,

        ImpactMovingHeadFullyFormed = 9,

        ImpactBand = 10,

        ImpactOther = 11,

        InkjetAqueous = 12,

        InkjetSolid = 13,

        InkjetOther = 14,

        Pen = 15,

        ThermalTransfer = 16,

        ThermalSensitive = 17,

        ThermalDiffusion = 18,

        ThermalOther = 19,

        Electroerosion = 20,

        Electrostatic = 21,

        PhotographicMicrofiche = 22,

        PhotographicImagesetter = 23,

        PhotographicOther = 24,

        IonDeposition = 25,

        EBeam = 26,

        Typesetter = 27
    }
}
