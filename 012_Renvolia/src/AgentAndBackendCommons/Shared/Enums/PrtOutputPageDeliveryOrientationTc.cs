/*
 * Page orientation; Unknown 0 is the default, FaceUp is 3, FaceDown is 4.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtOutputPageDeliveryOrientationTc : int
    {
        Unknown = 0,

        FaceUp = 3,
        
        FaceDown = 4,
    }
}
