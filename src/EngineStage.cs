/*
 * Lists session stages in declaration order; with no explicit values, Setup is 0 and each later
 * stage counts up by one.
 */
namespace Obvito.Portlink.Customer
{
    public enum EngineStage
    {
        Setup,
        Address,
        Connecting,
        SessionOpen,
        WaitingDevice,
        WaitingTechnician,
        Servicing,
        Finished,
        Attention,
        Unavailable,
        ConnectionLost,
        Ending,
        Ended,
        LaunchingEngine,
    }
}
