// 替身（stand-in）：CPF 的绘图类型、图形、效果、SVG、图表与文档（只是值与数据，不绘制）。
using System.Globalization;
using CPF.Controls;
using CPF.Drawing;

namespace CPF.Drawing
{
    public struct Color : IEquatable<Color>
    {
        public Color(byte r, byte g, byte b, byte a = 255) { R = r; G = g; B = b; A = a; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
        public static Color FromRgb(byte r, byte g, byte b) => new(r, g, b);
        public static Color FromRgb(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        public static Color White => new(255, 255, 255);
        public static Color AntiqueWhite => new(250, 235, 215);
        public static Color Transparent => new(255, 255, 255, 0);

        /// <summary>#rgb、#rrggbb、#rrggbbaa、"r,g,b[,a]"、"rgb(r,g,b)"、"rgba(r,g,b,0.5)"（带小数点的 a 是 0..1）；其它文字（颜色名）为黑色</summary>
        public static Color Parse(string s)
        {
            s = s?.Trim() ?? "";
            if (s.Contains(','))
            {
                var p = s.Trim('r', 'g', 'b', 'a', '(', ')').Split(',').Select(x => x.Trim()).ToArray();
                byte alpha = p.Length < 4 ? (byte)255 : p[3].Contains('.') ? (byte)Math.Round(double.Parse(p[3], CultureInfo.InvariantCulture) * 255) : byte.Parse(p[3]);
                return new Color(byte.Parse(p[0]), byte.Parse(p[1]), byte.Parse(p[2]), alpha);
            }
            if (!s.StartsWith("#")) return s.Equals("white", StringComparison.OrdinalIgnoreCase) ? White : s.Equals("transparent", StringComparison.OrdinalIgnoreCase) ? Transparent : new Color(0, 0, 0);
            var h = s[1..];
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => $"{c}{c}"));
            byte at(int i) => byte.Parse(h.Substring(i, 2), NumberStyles.HexNumber);
            return new Color(at(0), at(2), at(4), h.Length >= 8 ? at(6) : (byte)255);
        }

        public static implicit operator Color(string s) => Parse(s);
        public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public override string ToString() => A == 255 ? $"#{R:X2}{G:X2}{B:X2}" : $"#{R:X2}{G:X2}{B:X2}{A:X2}";
    }

    public abstract class Brush
    {
        public static implicit operator Brush(string s) => s == null ? null : new SolidColorBrush(Color.Parse(s));
        public static implicit operator Brush(Color c) => new SolidColorBrush(c);
    }

    public class SolidColorBrush : Brush, IDisposable
    {
        public SolidColorBrush(Color color) { Color = color; }
        public void Dispose() { }
        public Color Color { get; }
        public override string ToString() => Color.ToString();
    }

    /// <summary>图片填充（图片地址或图片）</summary>
    public class TextureFill : Brush
    {
        public TextureFill() { }
        public TextureFill(Image image) { Image = image; }
        public TextureFill(string source) { Source = source; }
        public Image Image { get; set; }
        public string Source { get; set; }
        public Stretch Stretch { get; set; }
        public WrapMode WrapMode { get; set; }
        public override string ToString() => Source;
    }

    public enum WrapMode { Tile, Clamp, NoWrap }
    public enum FontStyles { Regular, Bold, Italic, Underline, Strikeout, Normal = Regular }
    public enum TextAlignment { Left, Center, Right }
    public enum CapStyles { Flat, Round, Square, Triangle }
    public enum TextDecorationLocation { None, Underline, OverLine, Strikethrough }

    /// <summary>文字装饰（下划线、删除线）</summary>
    public class TextDecoration
    {
        public TextDecorationLocation Location { get; set; }
        public Stroke Stroke { get; set; }
        public ViewFill Fill { get; set; }
    }

    public enum DashStyles { Solid, Dash, Dot, DashDot, DashDotDot, Custom }
    public enum ImageFormat { Png, Jpeg, Bmp, Gif, Webp }

    public struct Stroke
    {
        public Stroke(float width, DashStyles dashStyle = DashStyles.Solid) { Width = width; DashStyle = dashStyle; }
        public Stroke(float width, DashStyles dashStyle, float dashOffset, float[] dashPattern, CapStyles lineCap)
        { Width = width; DashStyle = dashStyle; DashOffset = dashOffset; DashPattern = dashPattern; LineCap = lineCap; }
        public float DashOffset { get; }
        public float[] DashPattern { get; }
        public CapStyles LineCap { get; }
        public float Width { get; }
        public DashStyles DashStyle { get; }
        public static implicit operator Stroke(string s) => new(float.Parse(s.Split(',')[0], CultureInfo.InvariantCulture));
        public static implicit operator Stroke(float w) => new(w);
    }

    public struct Point
    {
        public Point(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public struct Size
    {
        public Size(float width, float height) { Width = width; Height = height; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    /// <summary>图片：保存其编码字节；从字符串地址隐式转换（res:// 不在此时读取）</summary>
    public class Image : IDisposable
    {
        public Image(Stream stream) { using var ms = new MemoryStream(); stream.CopyTo(ms); Data = ms.ToArray(); }
        public Image(byte[] data) { Data = data; }
        public Image(string source) { Source = source; }
        protected Image() { }
        public byte[] Data { get; protected set; }
        public string Source { get; }
        /// <summary>
        /// Width and Height stay 0 for images built from bytes, a stream or a source string,
        /// because this stub never decodes them. Only Bitmap sets a size. In CPF, an image reports
        /// the pixel size of the decoded picture.
        /// </summary>
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public static implicit operator Image(string source) => source == null ? null : new Image(source);
        public static Image FromFile(string path) => new(File.ReadAllBytes(path));
        public static Image FromStream(Stream stream) => new(stream);
        /// <summary>
        /// Save writes the stored bytes unchanged and ignores the format argument, so the output
        /// keeps whatever encoding the bytes already had, and an image created only from a source
        /// string writes nothing. In CPF, Save encodes the image in the requested format.
        /// </summary>
        public void Save(Stream stream, ImageFormat format = ImageFormat.Png) { if (Data != null) stream.Write(Data, 0, Data.Length); }
        public void Dispose() { }
    }

    /// <summary>位图：只有大小（不绘制像素）</summary>
    public class Bitmap : Image
    {
        public Bitmap(int width, int height) { Width = width; Height = height; }
    }

    /// <summary>2D 变换矩阵（仿射）</summary>
    public struct Matrix
    {
        public Matrix(float m11, float m12, float m21, float m22, float offsetX, float offsetY) { M11 = m11; M12 = m12; M21 = m21; M22 = m22; OffsetX = offsetX; OffsetY = offsetY; }
        public float M11 { get; set; }
        public float M12 { get; set; }
        public float M21 { get; set; }
        public float M22 { get; set; }
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public static Matrix Identity => new(1, 0, 0, 1, 0, 0);
        public void Translate(float x, float y) { OffsetX += x; OffsetY += y; }
        public void Scale(float x, float y) { this = this * new Matrix(x, 0, 0, y, 0, 0); }
        public static Matrix operator *(Matrix a, Matrix b) => new(
            a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
            a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
            a.OffsetX * b.M11 + a.OffsetY * b.M21 + b.OffsetX, a.OffsetX * b.M12 + a.OffsetY * b.M22 + b.OffsetY);
    }

    /// <summary>路径几何：记下加入的图形</summary>
    public class PathGeometry : IDisposable
    {
        public List<(CPF.Controls.CornerRadius Radius, Rect Rect)> RoundedRects { get; } = new();
        public void RectRoundedTo(CPF.Controls.CornerRadius radius, Rect rect, float scale) => RoundedRects.Add((radius, rect));
        public void Dispose() { }
    }

    /// <summary>绘图上下文：不绘制（替身不渲染），只记下填充过的路径数</summary>
    public class DrawingContext : IDisposable
    {
        public static DrawingContext FromBitmap(Bitmap bitmap) => new() { Target = bitmap };
        public Bitmap Target { get; private set; }
        public int FillCount { get; private set; }
        /// <summary>
        /// Clear ignores the colour and only resets FillCount to zero, so the target bitmap is left
        /// untouched. In CPF, it fills the target with that colour.
        /// </summary>
        public void Clear(Color color) => FillCount = 0;
        /// <summary>
        /// The brush and the path are both ignored here. The only visible effect is one more in
        /// FillCount, which is what callers can check after drawing.
        /// </summary>
        public void FillPath(Brush brush, PathGeometry path) => FillCount++;
        public void Dispose() { }
    }

    /// <summary>纹理画笔：图片、平铺方式与变换</summary>
    public class TextureBrush : Brush
    {
        public TextureBrush(Image image, WrapMode wrapMode, Matrix matrix) { Image = image; WrapMode = wrapMode; Matrix = matrix; }
        public Image Image { get; }
        public WrapMode WrapMode { get; }
        public Matrix Matrix { get; }
    }

    public abstract class DrawingFactory
    {
        /// <summary>注册的字体（名 → 字体文件字节）</summary>
        public Dictionary<string, byte[]> Fonts { get; } = new();
        public void LoadFont(Stream stream, string name) { using var ms = new MemoryStream(); stream.CopyTo(ms); Fonts[name] = ms.ToArray(); }
    }
}

namespace CPF.Shapes
{
    using CPF.Drawing;

    public class Shape : UIElement
    {
        public ViewFill Fill { get => GetValue<ViewFill>(); set => SetValue(value); }
        public ViewFill StrokeFill { get => GetValue<ViewFill>(); set => SetValue(value); }
        public Stroke StrokeStyle { get => GetValue<Stroke>(); set => SetValue(value); }
    }

    public class Line : Shape
    {
        public Point StartPoint { get => GetValue<Point>(); set => SetValue(value); }
        public Point EndPoint { get => GetValue<Point>(); set => SetValue(value); }
    }

    public class Rectangle : Shape
    {
    }

    public class Ellipse : Shape { }

    /// <summary>路径图形：保存路径数据（SVG 路径字符串）</summary>
    public class Path : Shape
    {
        public string Data { get => GetValue<string>(); set => SetValue(value); }
    }

    public class Polyline : Shape
    {
        public Collection<Point> Points { get; } = new();
    }

}

namespace CPF.Effects
{
    public abstract class Effect : CpfObject { }

    public class OpacityEffect : Effect
    {
        [PropertyMetadata(1f)] public float Opacity { get => GetValue<float>(); set => SetValue(value); }
    }
}

namespace CPF.Svg
{
    public class SVG : UIElement
    {
        public SVG() { }
        public SVG(string source) { Source = source; }
        public string Source { get => GetValue<string>(); set => SetValue(value); }
        public ViewFill Fill { get => GetValue<ViewFill>(); set => SetValue(value); }
        public Controls.Stretch Stretch { get => GetValue<Controls.Stretch>(); set => SetValue(value); }
    }
}

namespace CPF.Charts
{
    public interface IChartData
    {
        string Name { get; set; }
        ViewFill Fill { get; set; }
        IList<double> Data { get; }
    }

    public abstract class ChartData : IChartData
    {
        public string Name { get; set; }
        public ViewFill Fill { get; set; }
        public Collection<double> Data { get; set; } = new();
        IList<double> IChartData.Data => Data;
    }

    public class ChartBarData : ChartData { }

    public class ChartLineData : ChartData
    {
        public ViewFill LineFill { get; set; }
        public ViewFill BackgroundFill { get; set; }
    }

    public class Chart : Controls.Control
    {
        public Collection<IChartData> Data { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }
        public Collection<string> XAxis { get => GetValue<Collection<string>>(); set => SetValue(value); }
        public bool ShowLegend { get => GetValue<bool>(); set => SetValue(value); }
        [PropertyMetadata(true)] public bool CanScroll { get => GetValue<bool>(); set => SetValue(value); }
        public ViewFill XAxisFill { get => GetValue<ViewFill>(); set => SetValue(value); }
        public ViewFill YAxisFill { get => GetValue<ViewFill>(); set => SetValue(value); }
    }
}

namespace CPF.Documents
{
    using CPF.Drawing;

    public interface IDocumentElement
    {
        IDocumentContainer Parent { get; set; }
    }

    public interface IDocumentContainer : IDocumentElement
    {
        IList<IDocumentElement> Children { get; }
    }

    public class DocumentStyle
    {
        public ViewFill Foreground { get; set; }
        public ViewFill Background { get; set; }
        public float FontSize { get; set; }
        public FontStyles FontStyle { get; set; }
        public string FontFamily { get; set; }
    }

    public class DocumentChar : IDocumentElement
    {
        public DocumentChar(char c, short styleId = -1) { Char = c; StyleId = styleId; }
        public char Char { get; }
        public short StyleId { get; set; }
        public IDocumentContainer Parent { get; set; }
        public override string ToString() => Char.ToString();
    }

    /// <summary>代理对字符（表情等）</summary>
    public class UTF32Text : IDocumentElement
    {
        public UTF32Text(string text, short styleId = -1) { Text = text; StyleId = styleId; }
        public string Text { get; }
        public short StyleId { get; set; }
        public IDocumentContainer Parent { get; set; }
        public override string ToString() => Text;
    }

    /// <summary>文本块：文字按字符存为子元素（DocumentChar / UTF32Text），也可含子块与控件</summary>
    public class Block : IDocumentContainer
    {
        public Block() { }
        public Block(string text, short styleId = -1) { Add(text, styleId); }
        public IDocumentContainer Parent { get; set; }
        public IList<IDocumentElement> Children { get; } = new List<IDocumentElement>();
        public bool WordWarp { get; set; }
        public FloatField Width { get; set; }
        public FloatField MaxWidth { get; set; }
        public Thickness Margin { get; set; }
        public Thickness Padding { get; set; }
        public ViewFill Background { get; set; }
        public TextAlignment TextAlignment { get; set; }
        /// <summary>所在文档（沿 Parent 向上找）</summary>
        public Document Document { get { for (var p = Parent; p != null; p = p.Parent) if (p is Document d) return d; return null; } }
        /// <summary>排版位置与高度（替身不排版：0）</summary>
        public float Top { get; set; }
        public float Height { get; set; }
        public void Add(params IDocumentElement[] elements) { foreach (var e in elements) { e.Parent = this; Children.Add(e); } }
        public void Add(string text, short styleId = -1)
        {
            for (int i = 0; i < (text?.Length ?? 0); i++)
                Add(char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? new UTF32Text(text.Substring(i++, 2), styleId) : new DocumentChar(text[i], styleId));
        }
        /// <summary>全部文字</summary>
        public string Text => string.Concat(Children);
        public override string ToString() => Text;
    }

    /// <summary>行内块：随文字排在行内的块（气泡）</summary>
    public class InlineBlock : Block { }

    /// <summary>排版出的一行：起始子元素序号、个数、纵坐标、行高</summary>
    public class TextLine
    {
        public int Start { get; set; }
        public int Count { get; set; }
        public float Y { get; set; }
        public float Height { get; set; }
    }

    public class InlineUIContainer : IDocumentElement
    {
        public UIElement UIElement { get; set; }
        public IDocumentContainer Parent { get; set; }
    }

    /// <summary>文档：TextBox 的根块，另有样式表与排版行</summary>
    public class Document : Block
    {
        readonly TextBox owner;
        internal Document(TextBox owner) { this.owner = owner; }
        public Collection<DocumentStyle> Styles { get; } = new();
        /// <summary>排版后的行（替身不排版：没有行）</summary>
        public IReadOnlyList<TextLine> Lines { get; } = Array.Empty<TextLine>();
    }
}
