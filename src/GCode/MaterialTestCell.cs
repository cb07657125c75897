/*
 * Plain settings record for one cell: position, size, feed, power percent and pass count.
 */
namespace RhinoLaserGRBL.GCode
{
    internal sealed class MaterialTestCell
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Size { get; set; }
        public double FeedMmMin { get; set; }
        public double PowerPercent { get; set; }
        public int Passes { get; set; }
    }
}
