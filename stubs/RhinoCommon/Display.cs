// Stand-in for Rhino's RhinoCommon API: Rhino.Display (DisplayConduit, DrawEventArgs, DisplayPipeline).
// There is no viewport; the pipeline records what it is asked to draw.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>Draws extra things in every view while Enabled (ViewTable.Redraw calls it).</summary>
    public class DisplayConduit
    {
        private static readonly object s_sync = new object();
        private static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get { lock (s_sync) return s_enabled.Contains(this); }
            set
            {
                lock (s_sync)
                {
                    if (value && !s_enabled.Contains(this))
                        s_enabled.Add(this);
                    else if (!value)
                        s_enabled.Remove(this);
                }
            }
        }

        protected virtual void DrawForeground(DrawEventArgs e) { }

        /// <summary>Draws every enabled conduit, in the order they were enabled; a conduit that throws is reported and skipped.</summary>
        internal static void DrawEnabled(DisplayPipeline pipeline)
        {
            DisplayConduit[] conduits;
            lock (s_sync)
                conduits = s_enabled.ToArray();
            var e = new DrawEventArgs(pipeline);
            foreach (DisplayConduit conduit in conduits)
            {
                try
                {
                    conduit.DrawForeground(e);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(conduit.GetType().Name + ".DrawForeground failed: " + ex.Message);
                }
            }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) { Display = display; }

        public DisplayPipeline Display { get; }
    }

    /// <summary>One line a conduit drew.</summary>
    public readonly record struct DrawnLine(Line Line, Color Color, int Thickness);

    public sealed class DisplayPipeline
    {
        private readonly List<DrawnLine> _lines = new List<DrawnLine>();

        internal DisplayPipeline() { }

        /// <summary>Every line drawn into this pipeline, in drawing order.</summary>
        public IReadOnlyList<DrawnLine> Lines => _lines;

        public void DrawLine(Line line, Color color, int thickness) => _lines.Add(new DrawnLine(line, color, thickness));
    }
}
