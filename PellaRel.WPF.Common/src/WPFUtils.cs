using System.Windows;
using System.Windows.Media;

namespace PellaRel.WPF.Common
{
    public static class WPFUtils
    {
        /// <summary>
        /// Sets the cheaper render options on a window, control or image: bitmaps scale with the
        /// low-quality (faster) filter and text uses display formatting, which stays sharp at small
        /// sizes. Text formatting is inherited, so setting it on a window covers its content.
        /// </summary>
        public static void OptimizateRender(DependencyObject element)
        {
            RenderOptions.SetBitmapScalingMode(element, BitmapScalingMode.LowQuality);
            TextOptions.SetTextFormattingMode(element, TextFormattingMode.Display);
        }
    }
}
