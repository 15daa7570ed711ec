// Part of our stand-in for iText 7.2 (iText.IO.Source), which is not available here: our own code, written from its callers.
using System;
using System.IO;

namespace iText.IO.Source
{
    /// <summary>A byte source read by absolute position; Get gives -1 past the end.</summary>
    public interface IRandomAccessSource
    {
        int Get(long position);

        long Length();

        void Close();
    }

    /// <summary>A source over a byte array (whole files are read into memory).</summary>
    internal sealed class ArrayRandomAccessSource : IRandomAccessSource
    {
        internal byte[] array;

        internal ArrayRandomAccessSource(byte[] array)
        {
            this.array = array;
        }

        public int Get(long position) => position >= 0 && position < array.Length ? array[position] : -1;

        public long Length() => array.Length;

        /// <summary>Drops the bytes, as iText does: a closed reader reads nothing more.</summary>
        public void Close()
        {
            array = null;
        }
    }

    public sealed class RandomAccessSourceFactory
    {
        public IRandomAccessSource CreateSource(byte[] data) => new ArrayRandomAccessSource(data);

        public IRandomAccessSource CreateBestSource(string filename)
        {
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] data = new byte[stream.Length];
                stream.ReadExactly(data);
                return new ArrayRandomAccessSource(data);
            }
        }
    }

    /// <summary>A read position over a source; every read goes to the source.</summary>
    public class RandomAccessFileOrArray
    {
        private readonly IRandomAccessSource source;
        private long position;

        public RandomAccessFileOrArray(IRandomAccessSource byteSource)
        {
            source = byteSource;
        }

        public int Read()
        {
            int b = source.Get(position);
            if (b >= 0)
            {
                position++;
            }
            return b;
        }

        public void Seek(long pos)
        {
            position = pos;
        }

        public long GetPosition() => position;

        public long Length() => source.Length();

        /// <summary>Copies length bytes from pos (fewer at the end of the source).</summary>
        internal byte[] ReadBytes(long pos, int length)
        {
            length = (int)Math.Max(0, Math.Min(length, source.Length() - pos));
            byte[] bytes = new byte[length];
            if (source is ArrayRandomAccessSource array)
            {
                Array.Copy(array.array, pos, bytes, 0, length);
            }
            else
            {
                for (int i = 0; i < length; i++)
                {
                    bytes[i] = (byte)source.Get(pos + i);
                }
            }
            return bytes;
        }
    }

    /// <summary>A byte buffer of fixed capacity.</summary>
    public class ByteBuffer
    {
        private readonly byte[] buffer;
        private int count;

        public ByteBuffer(int size)
        {
            buffer = new byte[size];
        }

        public byte Get(int index)
        {
            if (index >= count)
            {
                throw new IndexOutOfRangeException();
            }
            return buffer[index];
        }

        public int Size() => count;

        public int Capacity() => buffer.Length;

        public ByteBuffer Reset()
        {
            count = 0;
            return this;
        }

        public ByteBuffer Append(byte b)
        {
            buffer[count++] = b;
            return this;
        }
    }
}
