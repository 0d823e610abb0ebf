using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PellaRel.Addin.Outlook.GUI.Controls
{
    /// <summary>
    /// Image that plays an animated GDI+ bitmap (a GIF): ImageAnimator advances the frames and each
    /// new frame becomes the Source. A bitmap with one frame is shown as it is.
    /// </summary>
    public class AnimatedImage : System.Windows.Controls.Image
    {
        public static readonly DependencyProperty AnimatedBitmapProperty =
            DependencyProperty.Register("AnimatedBitmap", typeof(Bitmap), typeof(AnimatedImage), new PropertyMetadata(OnAnimatedBitmapChanged));

        public Bitmap AnimatedBitmap
        {
            get { return (Bitmap)GetValue(AnimatedBitmapProperty); }
            set { SetValue(AnimatedBitmapProperty, value); }
        }

        public AnimatedImage()
        {
            // ImageAnimator keeps calling back until stopped, so a closed view stops it.
            Unloaded += (s, e) => StopAnimation(AnimatedBitmap);
        }

        private static void OnAnimatedBitmapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (AnimatedImage)d;
            image.StopAnimation(e.OldValue as Bitmap);

            var bitmap = e.NewValue as Bitmap;
            image.Source = bitmap == null ? null : ToBitmapSource(bitmap);
            if (bitmap != null && ImageAnimator.CanAnimate(bitmap))
            {
                ImageAnimator.Animate(bitmap, image.OnFrameChanged);
            }
        }

        private void StopAnimation(Bitmap bitmap)
        {
            if (bitmap != null)
            {
                ImageAnimator.StopAnimate(bitmap, OnFrameChanged);
            }
        }

        /// <summary>
        /// Called on ImageAnimator's thread; the frame is taken on the UI thread.
        /// </summary>
        private void OnFrameChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                var bitmap = AnimatedBitmap;
                if (bitmap != null)
                {
                    ImageAnimator.UpdateFrames(bitmap);
                    Source = ToBitmapSource(bitmap);
                }
            }));
        }

        private static BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
