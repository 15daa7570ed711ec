// Part of our stand-in for iText 7.2 (iText.Kernel.Pdf.Canvas.Parser.Listener), which is not available here: our own code, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas.Parser.Data;

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface IEventListener
    {
        void EventOccurred(IEventData data, EventType type);
    }

    public interface ITextExtractionStrategy : IEventListener
    {
        string GetResultantText();
    }

    public interface ITextChunkLocation
    {
        Vector GetStartLocation();

        Vector GetEndLocation();
    }

    /// <summary>Where a chunk's baseline lies: its direction, its distance from the origin across that direction and its span along it.</summary>
    internal class TextChunkLocation : ITextChunkLocation
    {
        private readonly Vector start, end;
        internal readonly int Orientation, Perpendicular;
        internal readonly float ParallelStart, ParallelEnd, SpaceWidth;

        internal TextChunkLocation(LineSegment baseline, float spaceWidth)
        {
            start = baseline.GetStartPoint();
            end = baseline.GetEndPoint();
            float length = baseline.GetLength();
            float dx = length > 0 ? (end.Get(0) - start.Get(0)) / length : 1, dy = length > 0 ? (end.Get(1) - start.Get(1)) / length : 0;
            Orientation = (int)(Math.Atan2(dy, dx) * 1000);
            // Lines higher on the page (for upright text) get smaller values, so they sort first.
            Perpendicular = (int)Math.Round(start.Get(0) * dy - start.Get(1) * dx);
            ParallelStart = start.Get(0) * dx + start.Get(1) * dy;
            ParallelEnd = end.Get(0) * dx + end.Get(1) * dy;
            SpaceWidth = spaceWidth;
        }

        public Vector GetStartLocation()
        {
            return start;
        }

        public Vector GetEndLocation()
        {
            return end;
        }

        internal bool SameLine(TextChunkLocation other)
        {
            return Orientation == other.Orientation && Math.Abs(Perpendicular - other.Perpendicular) <= 1;
        }

        /// <summary>True when the gap from the previous chunk on the line is wider than half a space, or the text steps back.</summary>
        internal bool NeedsSpaceAfter(TextChunkLocation previous)
        {
            float gap = ParallelStart - previous.ParallelEnd;
            return gap > SpaceWidth / 2 || gap < -SpaceWidth;
        }
    }

    public class TextChunk
    {
        private readonly string text;
        internal readonly TextChunkLocation Location;

        internal TextChunk(string text, TextChunkLocation location)
        {
            this.text = text;
            Location = location;
        }

        public string GetText()
        {
            return text;
        }

        public ITextChunkLocation GetLocation()
        {
            return Location;
        }
    }

    /// <summary>Collects the text chunks of the content and gives them sorted into lines, top to bottom and left to right.</summary>
    public class LocationTextExtractionStrategy : ITextExtractionStrategy
    {
        private readonly List<TextChunk> chunks = new List<TextChunk>();

        public virtual void EventOccurred(IEventData data, EventType type)
        {
            if (type == EventType.RENDER_TEXT && data is TextRenderInfo info)
            {
                chunks.Add(new TextChunk(info.GetText(), new TextChunkLocation(info.GetBaseline(), info.GetSingleSpaceWidth())));
            }
        }

        public virtual string GetResultantText()
        {
            StringBuilder text = new StringBuilder();
            TextChunk last = null;
            foreach (TextChunk chunk in chunks.OrderBy(c => c.Location.Orientation).ThenBy(c => c.Location.Perpendicular)
                .ThenBy(c => c.Location.ParallelStart))
            {
                if (last != null && !chunk.Location.SameLine(last.Location))
                {
                    text.Append('\n');
                }
                else if (last != null && chunk.Location.NeedsSpaceAfter(last.Location) && !chunk.GetText().StartsWith(' ') && !last.GetText().EndsWith(' '))
                {
                    text.Append(' ');
                }
                text.Append(chunk.GetText());
                last = chunk;
            }
            return text.ToString();
        }
    }

    /// <summary>Text in content order: a new line when the baseline moves off the previous one, a space for a visible gap.</summary>
    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
        private readonly StringBuilder result = new StringBuilder();
        private TextChunkLocation last;

        public virtual void EventOccurred(IEventData data, EventType type)
        {
            if (type != EventType.RENDER_TEXT || !(data is TextRenderInfo info))
            {
                return;
            }
            TextChunkLocation location = new TextChunkLocation(info.GetBaseline(), info.GetSingleSpaceWidth());
            if (last != null)
            {
                // Measured across the previous chunk's direction: the new start's distance from that line, and the gap along it.
                Vector previousStart = last.GetStartLocation(), previousEnd = last.GetEndLocation(), start = location.GetStartLocation();
                float length = new LineSegment(previousStart, previousEnd).GetLength();
                float dx = length > 0 ? (previousEnd.Get(0) - previousStart.Get(0)) / length : 1, dy = length > 0 ? (previousEnd.Get(1) - previousStart.Get(1)) / length : 0;
                float ex = start.Get(0) - previousEnd.Get(0), ey = start.Get(1) - previousEnd.Get(1);
                if (Math.Abs(ex * dy - ey * dx) > 1)
                {
                    result.Append('\n');
                }
                else if (ex * dx + ey * dy > location.SpaceWidth / 2 && !info.GetText().StartsWith(' ') && result.Length > 0 && result[result.Length - 1] != ' ')
                {
                    result.Append(' ');
                }
            }
            result.Append(info.GetText());
            last = location;
        }

        public virtual string GetResultantText()
        {
            return result.ToString();
        }
    }
}
