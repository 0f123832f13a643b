using System.Numerics;
using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace So.Client.Gfx;

/// <summary>
/// A texture that can be both rendered into and sampled: the texture itself, its render
/// target view and its shader resource view, released together.
/// </summary>
public sealed class StageTarget : IDisposable

{
    public required int Width
    {
        get;
        init;
    }

    public required int Height
    {
        get;
        init;
    }

    public required ID3D11Texture2D Texture
    {
        get;
        init;
    }

    public required ID3D11RenderTargetView Rtv
    {
        get;
        init;
    }

    public required ID3D11ShaderResourceView View
    {
        get;
        init;
    }

    public void Dispose()
    {
        // The views are released before the texture they were made from.
        View.Dispose();
        Rtv.Dispose();
        Texture.Dispose();
    }
}

/// <summary>
/// No need to trust the OS temp folder: the bytecode is content-addressed by hashing the
/// source together with the compiler's own version and the profile, file name, and entry
/// point — so an out-of-date cache can never be hit, and two processes racing to fill the
/// same key are harmless (each writes its own temporary file before the rename).
/// </summary>
public static class ShaderCache
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SomethingOnline", "shaders");

    /// <summary>
    /// The compiler version is part of the key, so a compiler upgrade misses old entries. A missing
    /// version contributes an empty string.
    /// </summary>
    private static readonly string Compiler_ = typeof(Vortice.D3DCompiler.Compiler).Assembly.GetName().Version?.ToString() ?? "";

    public static ReadOnlyMemory<byte> Compile(string source, string entry, string name, string profile)
    {
        // The NUL separators keep field boundaries fixed, so ("ab", "c") and ("a", "bc") cannot
        // hash alike.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{Compiler_}\0{profile}\0{entry}\0{name}\0{source}")));
        string path = Path.Combine(Folder, key + ".cso");

        try
        {
            if (File.Exists(path))
            {
                byte[] cached = File.ReadAllBytes(path);
                // A file of 32 bytes or fewer, or one without the DXBC magic, counts as a miss and
                // is recompiled and rewritten.
                if (cached is { Length: > 32 } && cached[0] == 'D' && cached[1] == 'X' && cached[2] == 'B' && cached[3] == 'C')
                {
                    return cached;
                }
            }
        }
        catch (IOException)
        {
            // Fall through to compiling — a damaged cache file is just a miss.
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Compile errors are not caught here and reach the caller; nothing is written for a failed
        // build.
        byte[] bytes = Vortice.D3DCompiler.Compiler.Compile(source, entry, name, profile).ToArray();

        try
        {
            Directory.CreateDirectory(Folder);
            // Each process writes to its own temporary name, so racing writers never share a
            // half-written file.
            string temp = $"{path}.{Environment.ProcessId}.tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        catch (IOException)
        {
            // A read-only or contended cache directory does not stop the game compiling.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return bytes;
    }
}
