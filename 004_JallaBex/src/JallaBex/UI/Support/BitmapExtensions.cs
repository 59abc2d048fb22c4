/*
 * Wraps Bitmap.LockBits so that the callback runs on the locked pixel data, and the bits are
 * unlocked in finally even when the callback throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace JallaBex.UI.Support
{
    public static class BitmapExtensions
    {

        public static void LockBits(this Bitmap bitmap, Rectangle rect, ImageLockMode flags, PixelFormat format, Action<BitmapData> action)
        {
            BitmapData data = bitmap.LockBits(rect, flags, format);
            
            try
            {
                action(data);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
