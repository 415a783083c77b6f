/*
 * Draws a two-player scoreboard with GDI+ on a 1920x1080 logical canvas scaled to the requested
 * size, then turns the bitmap into a bottom-up RGBA byte array for an OpenGL texture. Render
 * paints a title band, two player rows and a footer from ScoreboardData, and the font helpers
 * choose families from the fonts installed on the machine and from the current language. SavePng
 * undoes the flip and the channel order, so Render's output saved with the same width and height
 * comes out upright.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Solvafen.App.Rendering;

/// <summary>
/// One row of the scoreboard: name, detail, points, color of the ball.
/// </summary>
internal sealed record ScoreboardPlayer(string Name, string Detail, int Score, Vector4 Ball, bool AtTable);

/// <summary>
/// Scoreboard contents: Title plus two players plus footer.
/// </summary>
internal sealed record ScoreboardData(string Title, ScoreboardPlayer P0, ScoreboardPlayer P1, string Footer);

/// <summary>
/// Scoreboard rendering: draws the scoreboard into an RGBA image.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Scoreboard
{
    /// <summary>
    /// Three-argument FromArgb sets alpha to 255, so every palette color is opaque.
    /// </summary>
    private static readonly Color Back = Color.FromArgb(9, 14, 38);
    private static readonly Color Band = Color.FromArgb(22, 34, 82);
    private static readonly Color Row = Color.FromArgb(24, 35, 82);
    private static readonly Color Gold = Color.FromArgb(246, 196, 0);
    private static readonly Color Ivory = Color.FromArgb(244, 244, 238);
    private static readonly Color Lilac = Color.FromArgb(160, 172, 228);

    /// <summary>
    /// RGBA bottom-up, like the OpenGL textures of the scoreboard.
    /// </summary>
    public static byte[] Render(ScoreboardData d, int w, int h)
    {
        // The Graphics block closes before LockBits, so all drawing is finished when the pixels
        // are read; the bitmap itself lives until the method returns.
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Every coordinate and pixel font size below is in 1920x1080 units. With w=960 and
            // h=540 each shape and glyph is halved, and a size that is not 16:9 stretches the
            // layout unevenly.
            g.ScaleTransform(w / 1920f, h / 1080f);
            g.Clear(Back);
            // The font family depends on the language: Arial lacks Korean and Japanese letters.
            string fam = TextFamily();
            using var title = new Font(fam, 44f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var name = new Font(fam, 96f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var small = new Font(fam, 48f, FontStyle.Bold, GraphicsUnit.Pixel);
            using Font score = ScoreFont();
            using Font footer = new(fam, 64f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            // Names and details stay on one line and are cut with an ellipsis rather than wrapping
            // into the next row.
            using var left = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };

            using (var band = new SolidBrush(Band))
            {
                g.FillRectangle(band, 0, 0, 1920, 130);
            }
            using (var gold = new SolidBrush(Gold))
            {
                g.DrawString(d.Title, title, gold, new RectangleF(0, 0, 1920, 130), center);
            }

            // Draws one 280-unit row starting at y: the panel, a gold frame when the player is at
            // the table, the ball swatch, then the name and detail on the left and the score
            // right-aligned.
            void Player(ScoreboardPlayer v, float y)
            {
                using (var row = new SolidBrush(Row))
                {
                    g.FillRectangle(row, 60f, y, 1800f, 280f);
                }
                if (v.AtTable)
                {
                    using var pen = new Pen(Gold, 6f);
                    // The frame is inset by half the 6-unit pen width, so the stroke stays inside
                    // the row panel.
                    g.DrawRectangle(pen, 63f, y + 3f, 1794f, 274f);
                }
                // Ball channels must lie in 0..1, because FromArgb throws for values outside
                // 0..255. For example, X=0.96 gives 244, and W is not used.
                using (var ball = new SolidBrush(Color.FromArgb(255, (int)(v.Ball.X * 255), (int)(v.Ball.Y * 255), (int)(v.Ball.Z * 255))))
                {
                    g.FillEllipse(ball, 100f, y + 80f, 120f, 120f);
                }
                using (var ivory = new SolidBrush(Ivory))
                {
                    g.DrawString(v.Name, name, ivory, new RectangleF(260f, y + 40f, 1180f, 140f), left);
                }
                using (var lilac = new SolidBrush(Lilac))
                {
                    g.DrawString(v.Detail, small, lilac, new RectangleF(270f, y + 175f, 1170f, 80f), left);
                }
                // The score takes the same gold as the frame for the player at the table.
                using (var points = new SolidBrush(v.AtTable ? Gold : Ivory))
                {
                    g.DrawString(v.Score.ToString(), score, points, new RectangleF(1300f, y + 10f, 500f, 260f), right);
                }
            }

            Player(d.P0, 230f);
            Player(d.P1, 560f);
            using (var ivory = new SolidBrush(Ivory))
            {
                g.DrawString(d.Footer, footer, ivory, new RectangleF(0, 900f, 1920f, 120f), center);
            }
        }

        // GDI writes BGRA: we pass the pixels to RGBA, turned upside down to coincide with the OpenGL texture.
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Stride can include row padding, so the whole locked buffer is copied and each source row
        // is found by Stride.
        var bgra = new byte[bd.Stride * h];
        Marshal.Copy(bd.Scan0, bgra, 0, bgra.Length);
        bmp.UnlockBits(bd);
        var rgba = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            int src = y * bd.Stride;
            // Source row y goes to row h-1-y. With h=1080, top row 0 becomes row 1079, and the
            // bottom row becomes row 0, the first row OpenGL reads.
            int dst = (h - 1 - y) * w * 4;
            for (int x = 0; x < w; x++)
            {
                // Format32bppArgb lies in memory as B,G,R,A, so byte 2 is red and byte 0 is blue.
                // Alpha is forced to 255 because the canvas was cleared with an opaque color.
                rgba[dst] = bgra[src + 2];
                rgba[dst + 1] = bgra[src + 1];
                rgba[dst + 2] = bgra[src];
                rgba[dst + 3] = 255;
                src += 4;
                dst += 4;
            }
        }
        return rgba;
    }

    /// <summary>Saves a bottom-up RGBA image as PNG.</summary>
    public static void SavePng(byte[] rgba, int w, int h, string path)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Reads row h-1-y of the bottom-up buffer, which undoes Render's flip. The input's
                // alpha byte is ignored.
                int i = ((h - 1 - y) * w + x) * 4;
                bmp.SetPixel(x, y, Color.FromArgb(255, rgba[i], rgba[i + 1], rgba[i + 2]));
            }
        }
        bmp.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Font family for the current language: e.g. Arial does not contain Hangul.
    /// Falls back to Arial when no candidate is installed.
    /// </summary>
    private static string TextFamily()
    {
        // Only Korean and Japanese have candidates, tried in order. Any other language gets an
        // empty list and falls back to Arial.
        string[] wanted = Solvafen.Core.Lingue.L.Current switch
        {
            "ko" => ["Malgun Gothic"],
            "ja" => ["Yu Gothic UI", "Meiryo", "MS Gothic"],
            _ => []
        };
        using var families = new System.Drawing.Text.InstalledFontCollection();
        // Family names must match exactly. The first candidate found installed wins.
        return wanted.FirstOrDefault(w => families.Families.Any(f => f.Name == w)) ?? "Arial";
    }

    /// <summary>
    /// Scoreboard numbers use Impact, or Arial Black when Impact is not installed.
    /// </summary>
    private static Font ScoreFont()
    {
        // The caller owns the returned Font, and Render releases it with using.
        using var families = new System.Drawing.Text.InstalledFontCollection();
        bool impact = families.Families.Any(f => f.Name == "Impact");
        return new(impact ? "Impact" : "Arial Black", 250f, FontStyle.Regular, GraphicsUnit.Pixel);
    }
}
