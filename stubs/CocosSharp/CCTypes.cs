// Stand-in for the CocosSharp engine's value types (CCPoint, CCSize, CCSizeI, CCRect, CCColor4B,
// CCColor3B), with only the members the shared code uses.
using System;

namespace CocosSharp
{
    public struct CCPoint
    {
        public static readonly CCPoint Zero = new CCPoint(0, 0);
        public static readonly CCPoint AnchorMiddle = new CCPoint(0.5f, 0.5f);

        public float X;
        public float Y;

        public CCPoint(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static float Distance(CCPoint a, CCPoint b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        public static CCPoint Midpoint(CCPoint a, CCPoint b)
        {
            return new CCPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        }

        public static CCPoint operator *(CCPoint p, float factor)
        {
            return new CCPoint(p.X * factor, p.Y * factor);
        }

        public static bool operator ==(CCPoint a, CCPoint b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(CCPoint a, CCPoint b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is CCPoint && this == (CCPoint)obj;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() * 397);
        }
    }

    public struct CCSize
    {
        public float Width;
        public float Height;

        public CCSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct CCSizeI
    {
        public int Width;
        public int Height;

        public CCSizeI(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct CCRect
    {
        private float minX, minY, maxX, maxY;

        public CCRect(float x, float y, float width, float height)
        {
            minX = x;
            minY = y;
            maxX = x + width;
            maxY = y + height;
        }

        /// <summary>Edges count as inside.</summary>
        public bool ContainsPoint(CCPoint point)
        {
            return point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY;
        }
    }

    /// <summary>Takes its parts as 0..1 and keeps them as bytes.</summary>
    public struct CCColor4B
    {
        public byte R, G, B, A;

        public CCColor4B(float r, float g, float b, float a)
        {
            R = ToByte(r);
            G = ToByte(g);
            B = ToByte(b);
            A = ToByte(a);
        }

        private static byte ToByte(float part)
        {
            return (byte)Math.Round(part * 255);
        }
    }

    public struct CCColor3B
    {
        public byte R, G, B;

        public CCColor3B(CCColor4B color)
        {
            R = color.R;
            G = color.G;
            B = color.B;
        }
    }
}
