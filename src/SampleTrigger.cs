/*
 * Four sample triggers, valued zero (External) through three (PlotEvac) by declaration order.
 */
namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public enum SampleTrigger
    {
        External,
        FlushStart,
        EnterPress,
        PlotEvac
    }
}
