// Stand-in for Xamarin.Android's Mono.Android (Android.Graphics, Android.Graphics.Drawables): only the members WelriRia calls.
// A Bitmap keeps its size (read from the PNG/JPEG/GIF/BMP header); no pixels are drawn.
using System;
using System.IO;
using Android.Content.Res;

namespace Android.Graphics;

public struct Color
{
    readonly int _argb;
    public Color(int argb) { _argb = argb; }

    public byte A => (byte)(_argb >> 24);
    public byte R => (byte)(_argb >> 16);
    public byte G => (byte)(_argb >> 8);
    public byte B => (byte)_argb;

    public static Color Argb(int alpha, int red, int green, int blue) => new Color((alpha & 0xff) << 24 | (red & 0xff) << 16 | (green & 0xff) << 8 | (blue & 0xff));

    public static Color Black => new Color(unchecked((int)0xFF000000));
    public static Color White => new Color(unchecked((int)0xFFFFFFFF));
    public static Color Red => new Color(unchecked((int)0xFFFF0000));
    public static Color Green => new Color(unchecked((int)0xFF008000));
    public static Color Gray => new Color(unchecked((int)0xFF808080));
    public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
    public static Color Transparent => new Color(0);

    public int ToArgb() => _argb;
    public static explicit operator int(Color c) => c._argb;
    public override string ToString() => "#" + ((uint)_argb).ToString("X8");
}

public class Point : Java.Lang.Object
{
    public int X;
    public int Y;
    public Point() { }
    public Point(int x, int y) { X = x; Y = y; }
}

public sealed class Rect : Java.Lang.Object
{
    public int Left, Top, Right, Bottom;
    public int Width() => Right - Left;
    public int Height() => Bottom - Top;
}

public class Paint : Java.Lang.Object
{
    readonly float _textSize;
    internal Paint(float textSize) { _textSize = textSize; }

    // Text bounds from the text size: average glyph width 0.55 em, cap height 0.7 em.
    public void GetTextBounds(string text, int start, int end, Rect bounds)
    {
        int n = Math.Max(0, end - start);
        bounds.Left = 0;
        bounds.Right = (int)Math.Ceiling(n * _textSize * 0.55f);
        bounds.Top = -(int)Math.Ceiling(_textSize * 0.7f);
        bounds.Bottom = (int)Math.Ceiling(_textSize * 0.2f);
    }
}

public sealed class Matrix : Java.Lang.Object
{
    internal float ScaleX = 1, ScaleY = 1;

    /// <summary>
    /// The pivot px, py is dropped and only the scale is kept, while Android's matrix also
    /// translates so that the pivot point stays fixed.
    /// </summary>
    public void SetScale(float sx, float sy, float px, float py)
    {
        ScaleX = sx;
        ScaleY = sy;
    }
}

public sealed class Bitmap : Java.Lang.Object
{
    internal Bitmap(int width, int height) { Width = width; Height = height; }

    public int Width { get; }
    public int Height { get; }
    public bool IsRecycled { get; private set; }
    internal int Erase;
    // Host side, not Android's: the drawable it was decoded from, for the screen (a map marker's icon).
    public string ResourceName { get; internal set; }

    public sealed class Config : Java.Lang.Object
    {
        Config() { }
        public static readonly Config Argb4444 = new Config();
        public static readonly Config Argb8888 = new Config();
    }

    public static Bitmap CreateBitmap(int width, int height, Config config)
    {
        if (width <= 0 || height <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
        return new Bitmap(width, height);
    }

    // Android's createBitmap(source, x, y, w, h, m, filter): the sub-rectangle mapped through the matrix.
    public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
    {
        if (source.IsRecycled) throw new Java.Lang.IllegalStateException("Can't call createBitmap() on a recycled bitmap");
        if (x < 0 || y < 0) throw new Java.Lang.IllegalArgumentException("x and y must be >= 0");
        if (x + width > source.Width) throw new Java.Lang.IllegalArgumentException("x + width must be <= bitmap.width()");
        if (y + height > source.Height) throw new Java.Lang.IllegalArgumentException("y + height must be <= bitmap.height()");
        // Only the scale is used and the filter flag has no effect; for example, width 20 with
        // ScaleX -2 gives a bitmap 40 wide.
        int w = (int)Math.Round(width * Math.Abs(m?.ScaleX ?? 1));
        int h = (int)Math.Round(height * Math.Abs(m?.ScaleY ?? 1));
        if (w <= 0 || h <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
        return new Bitmap(w, h);
    }

    public void EraseColor(int color)
    {
        if (IsRecycled) throw new Java.Lang.IllegalStateException("Can't erase a recycled bitmap");
        Erase = color;
    }

    public void Recycle() => IsRecycled = true;
}

public static class BitmapFactory
{
    // A drawable or mipmap of the app. The resources stand in for missing artwork with blank XML shapes: such a placeholder
    // decodes as a blank bitmap of its <size> (1x1 without one), and so does a drawable that has no file at all.
    public static Bitmap DecodeResource(Resources res, int id)
    {
        var bitmap = DecodeDrawable(id);
        if (bitmap != null) bitmap.ResourceName = ResourceTable.DrawableName(id);
        return bitmap;
    }

    static Bitmap DecodeDrawable(int id)
    {
        // An id with no drawable or mipmap name throws here; Android's decodeResource catches the
        // failure to open the resource and returns null.
        if (ResourceTable.DrawableName(id) == null) throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        var file = ResourceTable.DrawableFile(id);
        if (file == null) return new Bitmap(1, 1);
        if (!file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) return DecodeFile(file);
        var size = System.Xml.Linq.XDocument.Load(file).Root.Element("size");
        System.Xml.Linq.XNamespace android = "http://schemas.android.com/apk/res/android";
        int w = Android.Views.AttributeSet.Dimension((string)size?.Attribute(android + "width"));
        int h = Android.Views.AttributeSet.Dimension((string)size?.Attribute(android + "height"));
        return new Bitmap(Math.Max(1, w), Math.Max(1, h));
    }

    public static Bitmap DecodeFile(string pathName)
    {
        if (pathName == null || !File.Exists(pathName)) return null;
        var bytes = File.ReadAllBytes(pathName);
        return DecodeByteArray(bytes, 0, bytes.Length);
    }

    public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
    {
        // Bad bounds or a null array throw .NET's IndexOutOfRangeException here; Android throws
        // ArrayIndexOutOfBoundsException for bad bounds and a NullPointerException for a null
        // array.
        if (data == null || offset < 0 || length < 0 || offset + length > data.Length) throw new IndexOutOfRangeException();
        var size = ImageSize(new ReadOnlySpan<byte>(data, offset, length));
        return size.HasValue ? new Bitmap(size.Value.w, size.Value.h) : null;
    }

    /// <summary>
    /// Only PNG, GIF, BMP and JPEG headers are read, so any other data, WebP included, gives null
    /// even where Android would decode it.
    /// </summary>
    static (int w, int h)? ImageSize(ReadOnlySpan<byte> d)
    {
        if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            return (BE(d, 16), BE(d, 20));
        if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
            return (d[6] | d[7] << 8, d[8] | d[9] << 8);
        if (d.Length >= 26 && d[0] == 'B' && d[1] == 'M')
            return (d[18] | d[19] << 8 | d[20] << 16 | d[21] << 24, Math.Abs(d[22] | d[23] << 8 | d[24] << 16 | d[25] << 24));
        if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                int len = d[i + 2] << 8 | d[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return (d[i + 7] << 8 | d[i + 8], d[i + 5] << 8 | d[i + 6]);
                i += 2 + len;
            }
        }
        return null;
    }

    static int BE(ReadOnlySpan<byte> d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
}
