using System;
using Grasshopper.Kernel;
using Rhino;

namespace CncPath
{
    /// <summary>
    /// Drag mode: when enabled, the GH document is re-solved on Rhino "Idle"
    /// events so the mesh follows mouse movement.
    /// </summary>
    public static class MeshSculptRefresh
    {
        public static bool Enabled = false;

        private static long LastTick = 0;
        private static GH_Document TargetDocument = null;

        /// <summary>
        /// Start does not set Enabled. Re-solving only begins once Enabled is true.
        /// </summary>
        public static void Start(GH_Document document)
        {
            TargetDocument = document;

            // Removing the handler before adding it keeps repeated Start calls from subscribing
            // twice.
            Rhino.RhinoApp.Idle -= OnIdle;
            Rhino.RhinoApp.Idle += OnIdle;
        }

        public static void Stop()
        {
            Enabled = false;
            TargetDocument = null;

            Rhino.RhinoApp.Idle -= OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            if (!Enabled)
            {
                return;
            }

            // Throttle: at most one solution every ~22 ms (~45 fps target).
            long now = System.Environment.TickCount;

            // TickCount can wrap to a lower value. In that case now < LastTick, so the throttle is
            // skipped once and LastTick resyncs.
            if (now >= LastTick && now - LastTick < 22)
            {
                return;
            }

            LastTick = now;

            GH_Document doc = TargetDocument;

            if (doc == null)
            {
                return;
            }

            try
            {
                // NewSolution(true) expires every object, so the whole document re-solves on each
                // accepted tick.
                doc.NewSolution(true);
            }
            catch
            {
                // ignore solution exceptions
            }

            // Force the viewport to repaint so the brush trail and deformed
            // mesh appear immediately.
            if (RhinoDoc.ActiveDoc != null)
            {
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
        }
    }
}
