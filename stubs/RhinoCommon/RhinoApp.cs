// Stand-in for Rhino's Rhino.RhinoApp: the Idle event, which the host raises (Rhino does so when it has nothing else to do).
using System;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        // The host's part: one idle tick.
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
