/*
 * Draws a text payload as a QR code in SVG markup (QRCoder), ready to be placed in a page as a
 * MarkupString. The drawing scales with its box through a viewBox, black on white with the quiet
 * zone, at error-correction level M.
 */
using QRCoder;

namespace EczaneOtcFiyat.Api.Services.Common;

public static class QrCodeSvgGenerator
{
    /// <summary>Verilen metni SVG QR kod olarak döner.</summary>
    public static string GenerateSvg(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(6, "#000000", "#ffffff", true, SvgQRCode.SizingMode.ViewBoxAttribute);
    }
}
