/*
 * Computes a screen zoom percentage once, at type initialization, from the desktop device
 * context's horizontal and vertical DPI relative to 96. It keeps the smaller of the two and
 * exposes it through a read-only static property.
 */
using NativeWrapper;
using System;

namespace Hydrogen.Net
{
    internal static class DpiHelper
    {
        static DpiHelper()
        {
            double logicalDpiX;
            double logicalDpiY;

            var hdc = NativeMethods.GetDC(IntPtr.Zero);

            // When no device context is returned, both axes fall back to 96, so the zoom is 100.
            if (hdc != IntPtr.Zero)
            {
                // DPI取得
                logicalDpiX = NativeMethods.GetDeviceCaps(hdc, LOGPIXELSX);  // 横DPI
                logicalDpiY = NativeMethods.GetDeviceCaps(hdc, LOGPIXELSY);  // 縦DPI
                NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
            }
            else
            {
                logicalDpiX = StandardDpi;
                logicalDpiY = StandardDpi;
            }

            // DPI計算のロジックを1箇所に集約
            int zoomX = CalculateZoomPercent(logicalDpiX);
            int zoomY = CalculateZoomPercent(logicalDpiY);

            // 小さい方の倍率に合わせる
            ZoomPercent = Math.Min(zoomX, zoomY);
        }

        /// <summary>
        /// 指定したDPI値からズーム率（パーセンテージ）を計算します
        /// </summary>
        private static int CalculateZoomPercent(double dpi)
        {
            // The cast truncates toward zero: 144 DPI gives 150, 120 gives 125, and 100 gives 104.
            return (int)(100.0 * (dpi / StandardDpi));
        }

        public static int ZoomPercent { get; private set; }

        // Win32 API Constants
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;
        private const int StandardDpi = 96;
    }
}
