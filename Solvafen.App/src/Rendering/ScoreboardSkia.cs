using SkiaSharp;

namespace Solvafen.App.Rendering;

/// <summary>
/// Rasteriza el marcador dentro de un lienzo 2D de SkiaSharp, sin GPU ni
/// contexto gráfico alguno. El tipo de letra se elige según el idioma actual
/// y, si no, se usa Arial en negrita.
/// La imagen vuelve como píxeles en bruto, listos para subirlos a una textura.
/// </summary>
internal static class ScoreboardSkia
{
    // Los colores del tablero del encuentro.
    private static readonly SKColor Back = new(9, 14, 38);
    private static readonly SKColor Band = new(22, 34, 82);
    private static readonly SKColor Row = new(24, 35, 82);
    private static readonly SKColor Gold = new(246, 196, 0);
    private static readonly SKColor Ivory = new(244, 244, 238);
    private static readonly SKColor Lilac = new(160, 172, 228);

    /// <summary>Genera los píxeles RGBA del marcador <paramref name="d"/> a <paramref name="w"/>×<paramref name="h"/>.</summary>
    public static byte[] Render(ScoreboardData d, int w, int h)
    {
        using var bitmap = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bitmap))
        {
            // All drawing uses 1920×1080 design units. A 960×540 target scales by 0.5 on both
            // axes.
            c.Scale(w / 1920f, h / 1080f);   // coordenadas de 1920×1080 sobre este lienzo
            c.Clear(Back);

            var face = TextFace();
            using var fTitle = Font(face, 44f);
            using var fName = Font(face, 96f);
            using var fSmall = Font(face, 48f);
            using var fScore = ScoreFont();
            using var fFooter = Font(face, 64f);

            Fill(c, Band, 0, 0, 1920, 130);
            Text(c, d.Title, fTitle, Gold, new SKRect(0, 0, 1920, 130), Align.Center);

            // Rows are 280 tall, so 230 and 560 leave a 50-unit gap between the two players.
            Player(d.P0, 230);
            Player(d.P1, 560);

            Text(c, d.Footer, fFooter, Ivory, new SKRect(0, 900, 1920, 1020), Align.Center);

            void Player(ScoreboardPlayer s, float y)
            {
                Fill(c, Row, 60, y, 1800, 280);
                // The ring is inset by 3, half its stroke width of 6, so the stroke stays inside
                // the row.
                if (s.AtTable)
                    using (var ring = new SKPaint
                    {
                        Color = Gold, Style = SKPaintStyle.Stroke,
                        StrokeWidth = 6, IsAntialias = true,
                    })
                        c.DrawRect(63, y + 3, 1794, 274, ring);

                // Ball components are expected in 0..1. The cast truncates, so 0.5 gives 127.
                var bc = new SKColor(
                    (byte)(s.Ball.X * 255), (byte)(s.Ball.Y * 255), (byte)(s.Ball.Z * 255));
                using (var ball = new SKPaint { Color = bc, IsAntialias = true })
                    c.DrawOval(new SKRect(100, y + 80, 220, y + 200), ball);
                Text(c, s.Name, fName, Ivory, new SKRect(260, y + 40, 1440, y + 180), Align.Left);
                Text(c, s.Detail, fSmall, Lilac, new SKRect(270, y + 175, 1440, y + 255), Align.Left);
                // The player at the table gets a gold score, matching the ring.
                Text(c, s.Score.ToString(), fScore, s.AtTable ? Gold : Ivory,
                    new SKRect(1300, y + 10, 1800, y + 270), Align.Right);
            }
        }

        // SkiaSharp guarda arriba-izquierda; la textura pide abajo-izquierda.
        var pixels = bitmap.GetPixelSpan();
        var flipped = new byte[w * h * 4];
        // RowBytes can be larger than w*4, so the source steps by stride while the output rows are
        // packed at exactly w*4 bytes.
        int stride = bitmap.RowBytes;
        for (int y = 0; y < h; y++)
        {
            int src = y * stride;
            // Source row y lands at row h-1-y. With h = 1080, row 0 becomes row 1079.
            int dst = (h - 1 - y) * w * 4;
            for (int x = 0; x < w; x++)
            {
                flipped[dst] = pixels[src];
                flipped[dst + 1] = pixels[src + 1];
                flipped[dst + 2] = pixels[src + 2];
                // Alpha is forced opaque. Clear(Back) already fills every pixel with an opaque
                // colour, so premultiplied RGB equals straight RGB and is copied unchanged.
                flipped[dst + 3] = 255;
                src += 4; dst += 4;
            }
        }
        return flipped;
    }

    private static SKTypeface TextFace()
    {
        string lang = Core.Lingue.L.Current;
        // Korean and Japanese pick a face that can draw a sample character of that script. Every
        // other language goes straight to Arial.
        char probe = lang switch { "ko" => '한', "ja" => 'あ', _ => '\0' };
        if (probe != '\0')
        {
            var face = SKFontManager.Default.MatchCharacter(null, SKFontStyle.Bold, [lang], probe);
            if (face is not null) return face;
        }
        return SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
    }

    private static SKFont Font(SKTypeface face, float size) =>
        new(face, size) { Edging = SKFontEdging.SubpixelAntialias, Subpixel = true };

    /// <summary>El peso del marcador: Impact o Arial Black si los hay; si no, Arial en negrita.</summary>
    private static SKFont ScoreFont()
    {
        foreach (var name in new[] { "Impact", "Arial Black" })
        {
            var face = SKTypeface.FromFamilyName(name);
            // FromFamilyName can return a substitute face, so the face is only accepted when its
            // family name really matches.
            if (face is not null && string.Equals(face.FamilyName, name,
                    StringComparison.OrdinalIgnoreCase))
                return Font(face, 250f);
        }
        return Font(SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default, 250f);
    }

    private static void Fill(SKCanvas c, SKColor color, float x, float y, float w, float h)
    {
        using var p = new SKPaint { Color = color };
        c.DrawRect(x, y, w, h, p);
    }

    /// <summary>
    /// Dibuja <paramref name="text"/> centrado en vertical y escrito en <paramref name="align"/>;
    /// alineado a la izquierda, si no cabe a su ancho, se corta con «…».
    /// </summary>
    private static void Text(SKCanvas c, string text, SKFont font, SKColor color, SKRect rect, Align align)
    {
        if (string.IsNullOrEmpty(text)) return;

        using var p = new SKPaint(font) { Color = color, IsAntialias = true };

        float width = p.MeasureText(text);
        if (align == Align.Left && width > rect.Width)
        {
            // Characters are trimmed until the text plus the ellipsis fits. It stops at one
            // character, which may still overflow.
            while (text.Length > 1 && p.MeasureText(text + "…") > rect.Width)
                text = text[..^1];
            text += "…";
            width = p.MeasureText(text);
        }

        float x = align switch
        {
            Align.Center => rect.MidX - width / 2,
            Align.Right => rect.Right - width,
            _ => rect.Left,
        };

        // La franja tipográfica de las alturas, no la del texto concreto.
        var metrics = font.Metrics;
        // Skia's Ascent is negative, so this centres the font's full line box on the rectangle.
        // With Ascent -40 and Descent 10, the baseline sits at MidY + 15.
        float baseline = rect.MidY - (metrics.Ascent + metrics.Descent) / 2;
        c.DrawText(text, x, baseline, font, p);
    }

    /// <summary>Cómo se coloca un texto en su rectángulo.</summary>
    private enum Align
    {
        Left,
        Center,
        Right,
    }
}
