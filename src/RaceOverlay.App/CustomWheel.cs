using System.Globalization;
using SharpGen.Runtime;
using Vortice.WIC;

namespace RaceOverlay.App;

// A custom wheel picture for the Pedals: imported from any file WIC can decode,
// scaled down and kept as a PNG in the app's data folder. Only one picture is
// kept; each import gets a fresh name.
static class WheelPicture
{
    public const long MaxBytes = 8_388_608;   // 8 MB
    public const int MaxSide = 512;
    public const int MaxPixels = 16384;       // per side, checked before scaling
    public const string Folder = "wheels";
    public const string Prefix = "custom-";

    /// <summary>
    /// Accepts only names Import writes: the prefix, exactly 17 ASCII digits (the length of the
    /// yyyyMMddHHmmssfff stamp) and ".png", so a stored name cannot carry a separator or ".." into
    /// Path.Combine.
    /// </summary>
    public static bool IsName(string? name) =>
        name != null && name.Length == Prefix.Length + 17 + ".png".Length &&
        name.StartsWith(Prefix, StringComparison.Ordinal) &&
        name.EndsWith(".png", StringComparison.Ordinal) &&
        name.AsSpan(Prefix.Length, 17).IndexOfAnyExceptInRange('0', '9') < 0;

    public static string? PathOf(string dataDir, string? name) =>
        IsName(name) ? Path.Combine(dataDir, Folder, name!) : null;

    // The picture's path, when it is there and really decodes. Otherwise the
    // Pedals fall back to drawing the wheel.
    public static string? Usable(string dataDir, string? name, Log log)
    {
        var path = PathOf(dataDir, name);
        if (path == null) return null;
        try
        {
            using var factory = new IWICImagingFactory();
            using var decoder = factory.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
            using var frame = decoder.GetFrame(0);
            // A frame of zero width or height counts as unreadable, like a decode error.
            if (frame.Size.Width > 0 && frame.Size.Height > 0) return path;
        }
        catch (Exception ex) when (ex is SharpGenException or IOException or UnauthorizedAccessException)
        {
        }
        log.Write($"wheel picture {name} is missing or cannot be read: the Pedals draw their own wheel");
        return null;
    }

    // Decode the picked file, scale it to at most MaxSide on its longest side and
    // write it under wheels\custom-<timestamp>.png, then remove the earlier ones.
    // Throws InvalidDataException with the reason the window shows.
    public static string Import(string source, string dataDir, DateTime now)
    {
        var info = new FileInfo(source);
        if (!info.Exists) throw new InvalidDataException("That file is gone.");
        // Checked before anything is opened, so an oversized file is turned away without being
        // decoded.
        if (info.Length > MaxBytes) throw new InvalidDataException("That file is bigger than 8 MB.");
        var dir = Path.Combine(dataDir, Folder);
        var name = Prefix + now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".png";
        var path = Path.Combine(dir, name);
        var tmp = path + ".tmp";
        try
        {
            using var factory = new IWICImagingFactory();
            using var input = File.OpenRead(source);
            using var decoder = factory.CreateDecoderFromStream(input, DecodeOptions.CacheOnDemand);
            using var frame = decoder.GetFrame(0);
            int w0 = frame.Size.Width, h0 = frame.Size.Height;
            // The frame size is read before any scaling, so a huge picture is refused before its
            // pixels are processed.
            if (w0 < 1 || h0 < 1 || w0 > MaxPixels || h0 > MaxPixels)
                throw new InvalidDataException("That picture is too large.");
            // The scale is capped at 1, so small pictures keep their size; 2048x1024 gives 0.25
            // and becomes 512x256.
            double scale = Math.Min(1d, (double)MaxSide / Math.Max(w0, h0));
            // Keeps a thin picture at least one pixel wide: 16384x10 scales to 512x0.3, which
            // rounds to 0 and is raised to 1.
            int w = Math.Max(1, (int)Math.Round(w0 * scale));
            int h = Math.Max(1, (int)Math.Round(h0 * scale));
            using var scaler = factory.CreateBitmapScaler();
            scaler.Initialize(frame, (uint)w, (uint)h, BitmapInterpolationMode.Fant);
            using var converter = factory.CreateFormatConverter();
            converter.Initialize(scaler, PixelFormat.Format32bppBGRA).CheckError();
            Directory.CreateDirectory(dir);
            // Written under a temp name: the final one only exists once the encode
            // committed.
            using (var output = File.Create(tmp))
            using (var encoder = factory.CreateEncoder(ContainerFormat.Png, output, BitmapEncoderCacheOption.NoCache))
            {
                using var encodeFrame = encoder.CreateNewFrame(out var options);
                encodeFrame.Initialize(options).CheckError();
                options?.Dispose();
                encodeFrame.SetSize((uint)w, (uint)h);
                encodeFrame.SetPixelFormat(PixelFormat.Format32bppBGRA);
                encodeFrame.WriteSource(converter);
                encodeFrame.Commit();
                encoder.Commit();
            }
            // Overwrite covers a second import within the same millisecond, which gets the same
            // name.
            File.Move(tmp, path, overwrite: true);
        }
        catch (SharpGenException)
        {
            if (File.Exists(tmp)) File.Delete(tmp);
            throw new InvalidDataException("That file is not a picture this app can read.");
        }
        catch (InvalidDataException)
        {
            if (File.Exists(tmp)) File.Delete(tmp);
            throw;
        }

        // Runs only after the new file is in place, so a failed import keeps the earlier picture.
        // A file that cannot be deleted stays until a later import.
        foreach (var file in Directory.EnumerateFiles(dir, Prefix + "*"))
        {
            if (Path.GetFileName(file) == name) continue;
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return name;
    }
}
