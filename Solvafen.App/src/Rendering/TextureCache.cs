/*
 * Loads image files into GL 2D textures with mipmaps, repeat wrapping and trilinear filtering.
 * Entries are keyed by path and by whether the data is sRGB, so the same file can be held once in
 * each color space. A failed load is remembered as handle 0 and is not retried until Clear.
 * SetDynamic uses the same table under the sRGB key for textures whose pixels the caller replaces.
 * Clear deletes every real handle and empties the table.
 */
using Silk.NET.OpenGL;
using StbImageSharp;

namespace Solvafen.App.Rendering;

/// <summary>Cache delle texture per percorso → handle GL (0 = manca o il caricamento è fallito).</summary>
internal sealed class TextureCache : IDisposable
{
    private GL _gl;
    private readonly Dictionary<(string Path, bool sRGB), uint> _textures;

    public TextureCache(GL gl)
    {
        _gl = gl;
        _textures = new Dictionary<(string Path, bool sRGB), uint>();
    }

    /// <summary>
    /// Set once for the type, so it applies to every image StbImageSharp decodes from then on.
    /// </summary>
    static TextureCache()
        => StbImage.stbi_set_flip_vertically_on_load(1); // GL ha l'origine delle texture in basso a sinistra

    /// <summary>sRGB = la texture è in spazio colore sRGB (albedo/emissive).</summary>
    public unsafe uint? Get(string? path, bool srgb)
    {
        // A null path returns null without touching the cache.
        if (path is null) return null;
        // A hit returns the stored handle, including 0 for an earlier failed load.
        if (_textures.TryGetValue((path, srgb), out uint handle))
            return handle;

        try
        {
            using var stream = File.OpenRead(path);
            // Decoded to four 8-bit channels, which matches the Rgba upload below.
            var img = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);

            handle = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, handle);
            fixed (byte* data = img.Data)
                _gl.TexImage2D(TextureTarget.Texture2D, 0,
                    srgb ? InternalFormat.Srgb8Alpha8 : InternalFormat.Rgba8,
                    (uint)img.Width, (uint)img.Height, 0,
                    PixelFormat.Rgba, PixelType.UnsignedByte, data);
            // Mipmaps must exist before the LinearMipmapLinear minification filter can sample the
            // texture.
            _gl.GenerateMipmap(TextureTarget.Texture2D);

            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS,     (int)TextureWrapMode.Repeat);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT,     (int)TextureWrapMode.Repeat);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxAnisotropy, 8f);

            _textures[(path, srgb)] = handle;
            return handle;
        }
        catch
        {
            // File mancante o corrotto: cache 0, così non si ritenta ogni frame
            _textures[(path, srgb)] = 0;
            return null;
        }
    }

    /// <summary>Crea o aggiorna una texture sRGB in cache (chiave `path`) con pixel nuovi, per contenuti
    /// ridisegnati a ogni frame.</summary>
    public unsafe void SetDynamic(string path, byte[] rgba, int w, int h)
    {
        // A missing entry, or a 0 left by a failed Get, gets a fresh texture. An existing one is
        // overwritten in place with the new size and pixels. rgba must hold w*h*4 bytes; for
        // example, 256×64 needs 65 536.
        if (!_textures.TryGetValue((path, true), out uint handle) || handle == 0)
        {
            handle = _gl.GenTexture();
            _textures[(path, true)] = handle;
        }
        _gl.BindTexture(TextureTarget.Texture2D, handle);
        fixed (byte* data = rgba)
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Srgb8Alpha8,
                (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, data);
        _gl.GenerateMipmap(TextureTarget.Texture2D);
        // Clamped at the edges, where loaded files repeat.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxAnisotropy, 8f);
    }

    public void Clear()
    {
        // Skips the 0 entries, which never had a GL texture. After this a path is loaded again on
        // its next Get.
        foreach (uint h in _textures.Values)
            if (h != 0) _gl.DeleteTexture(h);
        _textures.Clear();
    }

    public void Dispose() => Clear();
}
