// Part of our stand-in for iText 7.2 (iText.Kernel.Geom.LineSegment), which is not available here: our own code.
using System;

namespace iText.Kernel.Geom
{
    /// <summary>A segment between two points (z of each is 1).</summary>
    public class LineSegment
    {
        private readonly Vector start, end;

        public LineSegment(Vector start, Vector end)
        {
            this.start = start;
            this.end = end;
        }

        public Vector GetStartPoint()
        {
            return start;
        }

        public Vector GetEndPoint()
        {
            return end;
        }

        public float GetLength()
        {
            float dx = end.Get(0) - start.Get(0), dy = end.Get(1) - start.Get(1);
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
