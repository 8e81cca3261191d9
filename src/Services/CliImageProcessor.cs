/*
 * Generates three width-scaled copies of a stored image, 190, 375 and 960 pixels wide, next to the
 * original. It locates the source through its own storage instance, decodes it and applies the
 * recorded orientation. It then resizes each copy and encodes it at quality 75 in a format picked
 * from the extension. Output names keep the source extension whatever format is written.
 */
using PhotoGallery.Services.Media;
using SkiaSharp;

namespace PhotoGallery.Cli.Services;

public class CliImageProcessor : IImageProcessor
{
    private const int _quality = 75;
    private const int _thumbWidth = 190;
    private const int _coverWidth = 375;
    private const int _fullWidth = 960;

    private readonly IFileStorageService _fileStorageService;

    public CliImageProcessor(string dataRoot)
    {
        // Paths come from a separate storage instance over the same root, so they match the shard
        // layout used for the original.
        _fileStorageService = new CliFileStorageService(dataRoot);
    }

    public async Task CreateThumbnailsAsync(Guid tenantId, Guid fileId, string fileExtension,
        CancellationToken cancellationToken = default)
    {
        string sourcePath = _fileStorageService.GetFilePath(tenantId, fileId, fileExtension);
        SKEncodedImageFormat format = getFormat(fileExtension);

        using FileStream stream = File.OpenRead(sourcePath);
        using SKData skData = SKData.Create(stream);
        using SKCodec codec = SKCodec.Create(skData);
        using SKBitmap original = SKBitmap.Decode(codec);

        using SKBitmap image = handleOrientation(original, codec.EncodedOrigin);

        (int width, string outputPath)[] outputs =
        [
            (_thumbWidth, _fileStorageService.GetThumbnailPath(tenantId, fileId, fileExtension)),
            (_coverWidth, _fileStorageService.GetCoverPath(tenantId, fileId, fileExtension)),
            (_fullWidth, _fileStorageService.GetFullPath(tenantId, fileId, fileExtension)),
        ];

        foreach ((int width, string outputPath) in outputs)
        {
            // Height keeps the aspect ratio: 4000x3000 at width 190 gives 142.5, which Math.Round
            // rounds to even, giving 142. Widths are fixed, so sources narrower than a target are
            // enlarged.
            int height = (int)Math.Round(width * (image.Height / (float)image.Width));
            SKImageInfo scaledInfo = new SKImageInfo(width, height);
            SKSamplingOptions sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

            using SKBitmap resized = image.Resize(scaledInfo, sampling);
            using SKImage thumb = SKImage.FromBitmap(resized);

            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            await using FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            // Encoding and writing run synchronously inside the async method.
            thumb.Encode(format, _quality).SaveTo(output);
        }
    }

    private static SKEncodedImageFormat getFormat(string extension)
    {
        // Lowercasing lets .PNG match .png; any unlisted extension is encoded as JPEG.
        return extension.ToLowerInvariant() switch
        {
            // The image library has no GIF encoder, so GIF thumbnails are written as PNG.
            ".gif" => SKEncodedImageFormat.Png,
            ".png" => SKEncodedImageFormat.Png,
            ".webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Jpeg,
        };
    }

    private static SKBitmap handleOrientation(SKBitmap bitmap, SKEncodedOrigin orientation)
    {
        switch (orientation)
        {
            // A 180-degree turn keeps the size, so it is drawn in place from a copy and the same
            // bitmap is returned.
            case SKEncodedOrigin.BottomRight:
                using (SKCanvas canvas = new SKCanvas(bitmap))
                using (SKBitmap copy = bitmap.Copy())
                {
                    canvas.RotateDegrees(180, bitmap.Width / 2, bitmap.Height / 2);
                    canvas.DrawBitmap(copy, 0, 0);
                }
                return bitmap;

            case SKEncodedOrigin.RightTop:
            {
                // Quarter turns swap width and height, so a new bitmap is drawn. For RightTop a
                // point (x, y) lands at (H - y, x): the top-left corner of a 4000x3000 source ends
                // at (3000, 0).
                SKBitmap rotated = new SKBitmap(bitmap.Height, bitmap.Width);
                using (SKCanvas canvas = new SKCanvas(rotated))
                {
                    canvas.Translate(rotated.Width, 0);
                    canvas.RotateDegrees(90);
                    canvas.DrawBitmap(bitmap, 0, 0);
                }
                return rotated;
            }

            case SKEncodedOrigin.LeftBottom:
            {
                SKBitmap rotated = new SKBitmap(bitmap.Height, bitmap.Width);
                using (SKCanvas canvas = new SKCanvas(rotated))
                {
                    // LeftBottom turns the other way: (x, y) lands at (y, W - x).
                    canvas.Translate(0, rotated.Height);
                    canvas.RotateDegrees(270);
                    canvas.DrawBitmap(bitmap, 0, 0);
                }
                return rotated;
            }

            default:
                // Other origins, mirrored ones included, are returned unchanged.
                return bitmap;
        }
    }
}
