// 替身：Net.Codecrete.QrCodeGenerator 的 QrCode（NuGet 不提供）。只有调用方用到的成员；
// 二维码的编码交给 NuGet 上的 QRCoder。
using QRCoder;

namespace Net.Codecrete.QrCodeGenerator;

public sealed class QrCode
{
    private readonly QRCodeData _data;
    // QRCoder 的模块矩阵带 4 个模块宽的静区；GetModule 的坐标不含它。
    private const int QuietZone = 4;

    private QrCode(QRCodeData data)
    {
        _data = data;
        Size = data.ModuleMatrix.Count - 2 * QuietZone;
    }

    /// <summary>边长（模块数）。</summary>
    public int Size { get; }

    public static QrCode EncodeText(string text, Ecc ecl)
    {
        using var generator = new QRCodeGenerator();
        return new QrCode(generator.CreateQrCode(text, ecl.Level, forceUtf8: true));
    }

    public static QrCode EncodeBinary(byte[] data, Ecc ecl)
    {
        using var generator = new QRCodeGenerator();
        return new QrCode(generator.CreateQrCode(data, ecl.Level));
    }

    /// <summary>(x, y) 处的模块是否为深色；范围外为浅色。</summary>
    public bool GetModule(int x, int y) =>
        x >= 0 && x < Size && y >= 0 && y < Size && _data.ModuleMatrix[y + QuietZone][x + QuietZone];

    /// <summary>纠错等级。</summary>
    public sealed class Ecc
    {
        public static readonly Ecc Low = new(QRCodeGenerator.ECCLevel.L);
        public static readonly Ecc Medium = new(QRCodeGenerator.ECCLevel.M);
        public static readonly Ecc Quartile = new(QRCodeGenerator.ECCLevel.Q);
        public static readonly Ecc High = new(QRCodeGenerator.ECCLevel.H);

        private Ecc(QRCodeGenerator.ECCLevel level) => Level = level;

        internal QRCodeGenerator.ECCLevel Level { get; }
    }
}
