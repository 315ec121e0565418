/*
 * Converts a 32-bit bitmap into an NV12 byte array using fixed-point arithmetic. Luma is computed
 * for every pixel. One interleaved U/V pair is computed per 2×2 block from the rounded average of
 * its four pixels, and the bitmap is locked only for the duration of the conversion.
 */
using System.Drawing;
using System.Drawing.Imaging;
namespace Connect.VideoHost;
static class Pixels
{
    public static unsafe byte[] Nv12(Bitmap image)
    {
        int width = image.Width, height = image.Height;
        if ((width | height) % 2 != 0) throw new ArgumentException("NV12 requires even dimensions");
        // Checked arithmetic makes an overflowing size throw instead of allocating a wrong-sized
        // array.
        var result = new byte[checked(width * height * 3) / 2];
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (int y = 0; y < height; y += 2)
            {
                byte* row = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < width; x += 2)
                {
                    int b = 0, g = 0, r = 0;
                    for (int yy = 0; yy < 2; yy++)
                        for (int xx = 0; xx < 2; xx++)
                        {
                            // In 32bpp memory each pixel is stored as blue, green, red, then an
                            // unused byte, which is why px[0] is blue and px[2] is red.
                            byte* px = row + yy * data.Stride + (x + xx) * 4;
                            // Coefficients are scaled by 256 with rounding: white gives ((220 ×
                            // 255 + 128) >> 8) + 16 = 235, and black gives 16.
                            result[(y + yy) * width + x + xx] = (byte)(((66 * px[2] + 129 * px[1] + 25 * px[0] + 128) >> 8) + 16);
                            r += px[2]; g += px[1]; b += px[0];
                        }
                    b = (b + 2) / 4; g = (g + 2) / 4; r = (r + 2) / 4;
                    // The chroma plane starts after the width × height luma bytes, with one row of
                    // width bytes per pair of image rows; since x is even, U lands at x and V at x
                    // + 1.
                    int uv = width * height + (y / 2) * width + x;
                    result[uv] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    // For a grey block the coefficients cancel out, so both U and V come to 128.
                    result[uv + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }
        }
        finally { image.UnlockBits(data); }
        return result;
    }
}
