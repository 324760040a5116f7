namespace ImageIO.Utilities;

public static class ImageUtils
{
    /// <summary>
    /// Copies the columns left..right-1 of the rows top..bottom-1 of src (rows srcStrideBytes
    /// apart) into dst, row after row. A region outside src throws ArgumentException.
    /// </summary>
    public static void Crop(byte[] src, byte[] dst, int srcStrideBytes, int bytesPerPixel, int left, int right, int top, int bottom)
    {
        int rowBytes = (right - left) * bytesPerPixel;
        if (left < 0 || top < 0 || rowBytes <= 0 || bottom <= top || right * bytesPerPixel > srcStrideBytes
            || (long)bottom * srcStrideBytes > src.Length || (long)rowBytes * (bottom - top) > dst.Length)
        {
            throw new ArgumentException("The crop region is outside the image.");
        }

        for (int row = top; row < bottom; row++)
        {
            Buffer.BlockCopy(src, row * srcStrideBytes + left * bytesPerPixel, dst, (row - top) * rowBytes, rowBytes);
        }
    }
}
