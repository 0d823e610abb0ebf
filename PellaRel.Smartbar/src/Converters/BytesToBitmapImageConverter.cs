/*
 * A one-way binding converter that decodes a byte array into a bitmap image for display. Anything
 * that is not a byte array, and any decoding failure, yields UnsetValue, so the binding falls back
 * to its fallback or default value; failures are also logged. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using PellaRel.Common;
using PellaRel.WPF.Common;

namespace PellaRel.Smartbar.Converters
{
    [ValueConversion( typeof( byte[] ), typeof( BitmapImage ) )]
    public class BytesToBitmapImageConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            if ( value == null || value == DependencyProperty.UnsetValue || !( value is byte[] ) )
            {
                return DependencyProperty.UnsetValue;
            }
            try
            {
                using ( MemoryStream ms = new MemoryStream( (byte[]) value ) )
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = ms;
                    // OnLoad makes EndInit read the whole stream, so the image stays usable after
                    // the using block disposes the memory stream.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    WPFUtils.OptimizateRender( bmp );
                    bmp.EndInit();
                    return bmp;
                }
            }
            catch ( Exception ex )
            {
                Log.LogMessage( "Failed to convert bytes to BitmapImage." );
                Log.LogException( ex );
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }
}
