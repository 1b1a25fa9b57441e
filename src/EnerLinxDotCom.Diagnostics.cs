namespace EnerLinxDotCom.Diagnostics
{
    /// <summary>
    /// A named trace switch, set up like any System.Diagnostics.TraceSwitch.
    /// </summary>
    public class ExTraceSwitch : System.Diagnostics.TraceSwitch
    {
        public ExTraceSwitch(string displayName, string description) : base(displayName, description)
        {
        }
    }

    /// <summary>
    /// Writes trace messages to the listeners of System.Diagnostics.Trace.
    /// </summary>
    public static class ExTrace
    {
        public static void WriteLineIf(bool condition, string message)
        {
            System.Diagnostics.Trace.WriteLineIf(condition, message);
        }
    }
}
