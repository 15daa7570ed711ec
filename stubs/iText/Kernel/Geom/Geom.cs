// Part of our stand-in for iText 7.2 (iText.Kernel.Geom), which is not available here: our own code, written from its callers.
using System;

namespace iText.Kernel.Geom
{
    /// <summary>(x, y, width, height) with a lower-left origin.</summary>
    public class Rectangle
    {
        private readonly float x, y, width, height;

        public Rectangle(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rectangle(float width, float height) : this(0, 0, width, height)
        {
        }

        public float GetWidth() => width;

        public float GetHeight() => height;

        public float GetLeft() => x;

        public float GetBottom() => y;

        public float GetRight() => x + width;

        public float GetTop() => y + height;
    }

    /// <summary>A 3x3 affine matrix stored row-major: a b 0 / c d 0 / e f 1.</summary>
    public class Matrix
    {
        public const int I11 = 0;
        public const int I12 = 1;
        public const int I21 = 3;
        public const int I22 = 4;
        public const int I31 = 6;
        public const int I32 = 7;

        private readonly float[] vals;

        public Matrix() : this(1, 0, 0, 1, 0, 0)
        {
        }

        public Matrix(float tx, float ty) : this(1, 0, 0, 1, tx, ty)
        {
        }

        public Matrix(float a, float b, float c, float d, float e, float f)
        {
            vals = new float[] { a, b, 0, c, d, 0, e, f, 1 };
        }

        public float Get(int index) => vals[index];

        /// <summary>this x by (this applied first, then by).</summary>
        public Matrix Multiply(Matrix by)
        {
            float[] m = vals, n = by.vals;
            return new Matrix(
                m[0] * n[0] + m[1] * n[3], m[0] * n[1] + m[1] * n[4],
                m[3] * n[0] + m[4] * n[3], m[3] * n[1] + m[4] * n[4],
                m[6] * n[0] + m[7] * n[3] + n[6], m[6] * n[1] + m[7] * n[4] + n[7]);
        }
    }

    public class Vector
    {
        private readonly float[] vals;

        public Vector(float x, float y, float z)
        {
            vals = new float[] { x, y, z };
        }

        public float Get(int index) => vals[index];

        /// <summary>Row vector times matrix: transforms a point (z = 1) or a direction (z = 0).</summary>
        public Vector Cross(Matrix by)
        {
            return new Vector(
                vals[0] * by.Get(0) + vals[1] * by.Get(3) + vals[2] * by.Get(6),
                vals[0] * by.Get(1) + vals[1] * by.Get(4) + vals[2] * by.Get(7),
                vals[0] * by.Get(2) + vals[1] * by.Get(5) + vals[2] * by.Get(8));
        }
    }

    public class Point
    {
        private readonly double x, y;

        public Point(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double GetX() => x;

        public double GetY() => y;
    }

    public class NoninvertibleTransformException : Exception
    {
        public NoninvertibleTransformException(string message) : base(message)
        {
        }
    }

    /// <summary>Java-style (m00, m10, m01, m11, m02, m12) = (a, b, c, d, e, f).</summary>
    public class AffineTransform
    {
        private readonly double m00, m10, m01, m11, m02, m12;

        public AffineTransform(double m00, double m10, double m01, double m11, double m02, double m12)
        {
            this.m00 = m00;
            this.m10 = m10;
            this.m01 = m01;
            this.m11 = m11;
            this.m02 = m02;
            this.m12 = m12;
        }

        public AffineTransform CreateInverse()
        {
            double det = m00 * m11 - m01 * m10;
            // Only a determinant within double.Epsilon of zero is refused here, unlike iText,
            // whose inverse already throws below a small fixed tolerance, so near-singular
            // transforms that iText rejects are inverted here.
            if (Math.Abs(det) < double.Epsilon)
            {
                throw new NoninvertibleTransformException("Determinant is zero. Cannot invert transformation.");
            }
            return new AffineTransform(m11 / det, -m10 / det, -m01 / det, m00 / det,
                (m01 * m12 - m11 * m02) / det, (m10 * m02 - m00 * m12) / det);
        }

        /// <summary>
        /// dst is ignored: a new Point is always returned and dst is left unchanged, whereas iText
        /// writes the result into dst when one is given and returns dst.
        /// </summary>
        public Point Transform(Point src, Point dst)
        {
            return new Point(src.GetX() * m00 + src.GetY() * m01 + m02, src.GetX() * m10 + src.GetY() * m11 + m12);
        }
    }
}
