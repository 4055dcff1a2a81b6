// Plain stand-in for Xamarin.Mac (not served; no macOS here): System.nfloat, CoreGraphics, CoreAnimation
// and ObjCRuntime with only the members the Mac app calls. It draws nothing: geometry is kept, drawing
// calls do nothing.
using System;

namespace System
{
    /// <summary>Native-size floating point of Xamarin.Mac, kept as a double.</summary>
    public struct nfloat
    {
        readonly double v;
        public nfloat(double value) { v = value; }
        public static implicit operator nfloat(int value) => new nfloat(value);
        public static implicit operator nfloat(float value) => new nfloat(value);
        public static implicit operator nfloat(double value) => new nfloat(value);
        public static explicit operator float(nfloat value) => (float)value.v;
        public static nfloat operator +(nfloat a, nfloat b) => a.v + b.v;
        public static nfloat operator -(nfloat a, nfloat b) => a.v - b.v;
        public static nfloat operator *(nfloat a, nfloat b) => a.v * b.v;
        public static nfloat operator /(nfloat a, nfloat b) => a.v / b.v;
        public static nfloat operator -(nfloat a) => -a.v;
        public static bool operator <(nfloat a, nfloat b) => a.v < b.v;
        public static bool operator >(nfloat a, nfloat b) => a.v > b.v;
        public override string ToString() => v.ToString();
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { }
    }
}

namespace CoreGraphics
{
    public struct CGPoint
    {
        /// <summary>
        /// Both coordinates are dropped in this stub, unlike Xamarin.Mac, whose CGPoint keeps them
        /// as X and Y.
        /// </summary>
        public CGPoint(nfloat x, nfloat y) { }
    }

    public struct CGSize
    {
        public CGSize(nfloat width, nfloat height) { Width = width; Height = height; }
        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public struct CGRect
    {
        public CGRect(nfloat x, nfloat y, nfloat width, nfloat height) { X = x; Y = y; Width = width; Height = height; }
        public nfloat X { get; set; }
        public nfloat Y { get; set; }
        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
        public CGSize Size => new CGSize(Width, Height);
        public nfloat GetMaxX() => X + Width;
        public nfloat GetMaxY() => Y + Height;
        public void Offset(nfloat dx, nfloat dy) { X += dx; Y += dy; }
    }

    public class CGColor
    {
        /// <summary>
        /// The components are ignored in this stub; the Xamarin.Mac CGColor holds them as a native
        /// color.
        /// </summary>
        public CGColor(nfloat red, nfloat green, nfloat blue, nfloat alpha) { }
        public CGColor(nfloat red, nfloat green, nfloat blue) { }
    }

    public enum CGPathDrawingMode { Stroke = 2 }

    public class CGPath
    {
        /// <summary>
        /// Path segments are discarded here, unlike Xamarin.Mac, where the path records them.
        /// </summary>
        public void MoveToPoint(CGPoint point) { }
        public void AddLineToPoint(CGPoint point) { }
        public void CloseSubpath() { }
    }

    /// <summary>Nothing draws here, so no context is ever handed out; the type is for the callers' signatures.</summary>
    public class CGContext
    {
        public void SaveState() { }
        public void RestoreState() { }
        public void SetFillColor(CGColor color) { }
        public void SetStrokeColor(CGColor color) { }
        public void FillRect(CGRect rect) { }
        public void AddPath(CGPath path) { }
        public void DrawPath(CGPathDrawingMode mode) { }
    }
}

namespace CoreAnimation
{
    public class CALayer
    {
        public CoreGraphics.CGColor BackgroundColor { get; set; }
        public CoreGraphics.CGColor ShadowColor { get; set; }
        public nfloat CornerRadius { get; set; }
        public nfloat ShadowRadius { get; set; }
        public CoreGraphics.CGSize ShadowOffset { get; set; }
    }
}
