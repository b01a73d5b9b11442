/*
 * Converts between 24-bit B,G,R pixel rows and a packed NV12 buffer with no row padding, using
 * integer fixed-point arithmetic scaled by 256.
 */
namespace BrinoRen.Remote;

/// <summary>
/// تحويلات بين صور BGR ذات 24 بت وتخطيط NV12
/// (مستوى Y كامل يليه مستوى UV متداخل بنصف الدقة في الاتجاهين).
/// </summary>
internal static class Nv12
{
    /// <summary>
    /// Chroma dimensions round up, so for 5×3 the size is 15 + 3×2×2 = 27 bytes, and for 1920×1080
    /// it is 3,110,400.
    /// </summary>
    public static int FrameSize(int width, int height)
    {
        int chromaWidth = (width + 1) / 2;
        int chromaHeight = (height + 1) / 2;
        return width * height + chromaWidth * chromaHeight * 2;
    }

    public static unsafe void FromBgraToNv12(byte* src, int stride, int width, int height, byte[] nv12)
    {
        int chromaWidth = (width + 1) / 2;
        int chromaHeight = (height + 1) / 2;
        int lumaSize = width * height;
        fixed (byte* dst = nv12)
        {
            for (int y = 0; y < height; y++)
            {
                byte* srcRow = src + y * stride;
                byte* yRow = dst + y * width;
                for (int x = 0; x < width; x++)
                {
                    byte* px = srcRow + x * 3;
                    int b = px[0];
                    int g = px[1];
                    int r = px[2];
                    // The weights sum to 256, so white (255,255,255) maps to luma 255 and black to
                    // 0.
                    yRow[x] = (byte)((77 * r + 150 * g + 29 * b) >> 8);
                }
            }

            for (int cy = 0; cy < chromaHeight; cy++)
            {
                // Each chroma pair samples only the top-left pixel of its 2×2 block, clamped to
                // the last row or column for odd sizes.
                byte* srcRow = src + Math.Min(cy * 2, height - 1) * stride;
                byte* uvRow = dst + lumaSize + cy * chromaWidth * 2;
                for (int cx = 0; cx < chromaWidth; cx++)
                {
                    byte* px = srcRow + Math.Min(cx * 2, width - 1) * 3;
                    int b = px[0];
                    int g = px[1];
                    int r = px[2];
                    // Each coefficient set sums to zero, so any gray pixel gets U = V = 128; pure
                    // blue gives U = (127×255 >> 8) + 128 = 254.
                    uvRow[cx * 2] = (byte)(((-43 * r - 84 * g + 127 * b) >> 8) + 128);
                    uvRow[cx * 2 + 1] = (byte)(((127 * r - 106 * g - 21 * b) >> 8) + 128);
                }
            }
        }
    }

    /// <summary>
    /// Writes B,G,R bytes row by row into dst, limited to the smaller of the output and source
    /// sizes. The source rows are read with a stride equal to width.
    /// </summary>
    public static unsafe void FromNv12ToBgra(byte[] nv12, int width, int height,
        int outWidth, int outHeight, byte* dst, int dstStride)
    {
        int chromaWidth = (width + 1) / 2;
        int lumaSize = width * height;
        int cols = Math.Min(outWidth, width);
        int rows = Math.Min(outHeight, height);
        fixed (byte* src = nv12)
        {
            for (int y = 0; y < rows; y++)
            {
                byte* yRow = src + y * width;
                // Each chroma row serves two luma rows, and each U,V pair serves two adjacent
                // pixels.
                byte* uvRow = src + lumaSize + y / 2 * chromaWidth * 2;
                byte* outRow = dst + y * dstStride;
                for (int x = 0; x < cols; x++)
                {
                    int luma = yRow[x];
                    int u = uvRow[x / 2 * 2] - 128;
                    int v = uvRow[x / 2 * 2 + 1] - 128;
                    byte* px = outRow + x * 3;
                    // For example luma 100 with u 0 and v 50 gives red 100 + (359×50 >> 8) = 170.
                    px[0] = Clamp(luma + ((454 * u) >> 8));
                    px[1] = Clamp(luma - ((88 * u + 183 * v) >> 8));
                    px[2] = Clamp(luma + ((359 * v) >> 8));
                }
            }
        }
    }

    /// <summary>
    /// Clamps a converted channel into the 0–255 byte range.
    /// </summary>
    private static byte Clamp(int value) => (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
}
