using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using PellaRel.DLLImports;

namespace PellaRel.Common
{
    /// <summary>
    /// Static class is presented a collection of methods simplifying of image creation and processing.
    /// </summary>
    public static class ImageUtils
    {
        /// <summary>
        /// Resize a image by its max-width and height. Save proportions.
        /// </summary>
        /// <param name="imageName">File name.</param>
        /// <param name="imageBytes">Image content.</param>
        /// <param name="maxWidth">Max width.</param>
        /// <param name="maxHeight">Max height.</param>
        /// <returns>Resized image.</returns>
        public static byte[] ResizeImage(string imageName, byte[] imageBytes, int maxWidth, int maxHeight)
        {
            // Scales an image down to fit within maxWidth by maxHeight, keeping its aspect ratio.
            // Images already inside those bounds come back unchanged as the input bytes.
            Image image;
            MemoryStream sourceStream = new MemoryStream(imageBytes);
            image = Image.FromStream(sourceStream);
            try
            {
                if (image.Width > maxWidth || image.Height > maxHeight)
                {
                    // Only resize it if it falls outside the bounds.
                    float scaleX, scaleY;
                    int newWidth;
                    int newHeight;

                    scaleX = (float)image.Width / (float)maxWidth;
                    scaleY = (float)image.Height / (float)maxHeight;

                    // The larger of the two ratios is used so both sides fit. For example,
                    // 2000x1000 with a 500x500 limit gives scaleX 4 and scaleY 2, so dividing by 4
                    // gives 500x250.
                    newWidth = (int)(image.Width / (scaleX > scaleY ? scaleX : scaleY));
                    newHeight = (int)(image.Height / (scaleX > scaleY ? scaleX : scaleY));

                    using (Bitmap imageReview = new Bitmap(image, newWidth, newHeight))
                    {
                        // The output format comes from the file-name extension. A name with no
                        // extension throws when matches[0] is read.
                        Regex expression = new Regex(@"\.([^.]+)$");
                        MatchCollection matches = expression.Matches(imageName);
                        byte[] imageResult;
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            // Extensions not listed here, such as png or tif, write nothing. The
                            // empty result then sends the method back to returning the original
                            // bytes.
                            switch (matches[0].Groups[1].Value.ToLower())
                            {
                                case "jpg":
                                case "jpeg":
                                    imageReview.Save(memStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                                    break;

                                case "bmp":
                                    imageReview.Save(memStream, System.Drawing.Imaging.ImageFormat.Bmp);
                                    break;

                                case "gif":
                                    imageReview.Save(memStream, System.Drawing.Imaging.ImageFormat.Gif);
                                    break;

                                case "ico":
                                    imageReview.Save(memStream, System.Drawing.Imaging.ImageFormat.Icon);
                                    break;
                            }
                            imageResult = memStream.ToArray();
                        }

                        if (!Utils.IsEmpty(imageResult))
                            return imageResult;
                    }
                }
            }
            finally
            {
                image.Dispose();
                sourceStream.Dispose();
            }
            return imageBytes;
        }

        /// <summary>
        /// Determines whether an image represents an image type data.
        /// </summary>
        /// <param name="fileName">File name of image.</param>
        /// <returns>true - input file is an image file; false - input file is not image.</returns>
        public static bool IsImageFileType(string fileName)
        {
            // Checks only the extension, case-insensitively. The file does not have to exist, and
            // a bare ".jpg" works as input.
            try
            {
                FileInfo attachmentFile = new FileInfo(fileName);
                string extension = attachmentFile.Extension;
                return (Utils.SameText(extension, ".gif") ||
                    Utils.SameText(extension, ".png") ||
                    Utils.SameText(extension, ".jpg") ||
                    Utils.SameText(extension, ".jpeg") ||
                    Utils.SameText(extension, ".bmp") ||
                    Utils.SameText(extension, ".tif") ||
                    Utils.SameText(extension, ".tiff"));
            }
            catch (Exception e)
            {
                Log.LogMessage(String.Format("IsImageFileType for '{0}' error: '{1}'.", fileName, e.Message), Log.LogLevel.llPanic);
                return false;
            }
        }

        /// <summary>
        /// Gets stream of thumbnail data generated by scaling a source of image.
        /// </summary>
        /// <param name="fileExtension">File extension of image.</param>
        /// <param name="thumbnailWidth">The width, in pixels, of the thumbnail image.</param>
        /// <param name="thumbnailHeight">The height, in pixels, of the thumbnail image.</param>
        /// <param name="imageStream">A stream represents a image.</param>
        /// <returns>Stream of generated thumbnail.</returns>
        public static Stream GetThumbnailStream(string fileExtension, int thumbnailWidth, int thumbnailHeight, Stream imageStream)
        {
            Stream resultStream = null;
            Image sourceImage = null;
            Icon shell32Icon = null;

            try
            {
                // fileExtension is passed to IsImageFileType, so it gets treated as a file name
                // and needs the leading dot to be recognised.
                if (IsImageFileType(fileExtension)) //If image is image file.
                {
                    //Try to load image from stream.
                    imageStream.Seek(0, SeekOrigin.Begin);
                    try
                    {
                        // An undecodable stream yields no thumbnail (null) rather than an
                        // exception.
                        sourceImage = Image.FromStream(imageStream, true, false);
                    }
                    catch
                    {
                        sourceImage = null;
                    }
                }
                else //If file is other type.
                {
                    // Non-image types use the shell icon for their extension, trying the large
                    // size first and then the small one.
                    shell32Icon = IconHandler.IconFromExtension(fileExtension, IconHandler.IconSize.Large);
                    if (Utils.IsNull(shell32Icon))
                    {
                        shell32Icon = IconHandler.IconFromExtension(fileExtension, IconHandler.IconSize.Small);
                    }
                    if (!Utils.IsNull(shell32Icon))
                    {
                        sourceImage = shell32Icon.ToBitmap();
                    }
                }

                if (!Utils.IsNull(sourceImage)) //If source image is not null.
                {
                    double scaleX = (double)sourceImage.Width / (double)thumbnailWidth;
                    double scaleY = (double)sourceImage.Height / (double)thumbnailHeight;
					// The same fit-inside scaling as ResizeImage, so the thumbnail can be smaller
					// than requested along one axis. Small sources are scaled up.
					thumbnailWidth = (int)(sourceImage.Width / (scaleX > scaleY ? scaleX : scaleY));
					thumbnailHeight = (int)(sourceImage.Height / (scaleX > scaleY ? scaleX : scaleY));
                    // Sizes that truncate to zero are skipped and logged. The width check also
                    // rejects a width of 1.
                    if (thumbnailWidth > 1 && thumbnailHeight > 0) 
                    {
                        using (Image thumbnailImage = sourceImage.GetThumbnailImage(thumbnailWidth, thumbnailHeight, () => false, IntPtr.Zero))
                        {
                            // The stream is returned positioned at its end. The caller owns it and
                            // has to seek to 0 before reading.
                            resultStream = new MemoryStream();
                            thumbnailImage.Save(resultStream, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    else
                        Log.LogMessage(String.Format("Thumbnail size has a wrong dimensions (x = {0}, y = {1})!", 
                            thumbnailWidth, thumbnailHeight),  Log.LogLevel.llTrace);
                }
            }
            finally
            {
                if (!Utils.IsNull(sourceImage))
                {
                    sourceImage.Dispose();
                }
                if (!Utils.IsNull(shell32Icon))
                {
                    shell32Icon.Dispose();
                }
            }
            return resultStream;
        }

        /// <summary>
        /// Returns the GUID-style string of the decoded image's RawFormat. Data that cannot be
        /// decoded throws.
        /// </summary>
        public static string GetImageType(byte[] buffer)
        {
            string imgType;
            using (MemoryStream mStream = new MemoryStream(buffer))
            {
                using (Bitmap b = new Bitmap(mStream))
                {
                    imgType = b.RawFormat.ToString();
                }
            }

            return imgType;
        }

        /// <summary>
        /// Contained methods to work with icon. Can get icon from file, resource or extension.
        /// </summary>
        public static class IconHandler
        {
            // for optional flag to extract icons from call
            public const uint SHGFI_ICON = 256;
            /// <summary>
            /// Tells SHGetFileInfo to work from the extension alone, without touching a real file.
            /// </summary>
            public const uint SHGFI_USEFILEATTRIBUTES = 16;

            /// <summary>
            /// The large system icon size is 32 Ã 32 pixels, the small is 16 Ã 16
            /// </summary>
            public enum IconSize : uint
            {
                /// <summary>
                /// The large system icon size is 32 Ã 32 pixels
                /// </summary>
                Large = 0,
                /// <summary>
                /// The small is 16 Ã 16
                /// </summary>
                Small = 1
            }

            /// <summary>
            /// Extracts an array of icons from a file
            /// </summary>
            /// <param name="Filename">full path to the file (*.exe, *.dll, *.ico)</param>
            /// <param name="Size">IconSize enum</param>
            /// <returns>array of *.net Icon class (empty array if no icons)</returns>
            public static Icon[] IconsFromFile(string Filename, IconSize Size)
            {
                //Get the count of the icons in the file
                int IconCount = Shell32.ExtractIconEx( Filename, -1, null, null, 0);
                // The first call with index -1 only counts the icons. Handles are then fetched for
                // that many.
                IntPtr[] handles = new IntPtr[IconCount];

                if (Size == IconSize.Small)
                    Shell32.ExtractIconEx(Filename, 0, null, handles, IconCount);
                else
                    Shell32.ExtractIconEx(Filename, 0, handles, null, IconCount);

                Icon MyIcon;
                Icon[] Icons = new Icon[IconCount];

                //Get icons from handles
                for (int i = 0; i < IconCount; i++)
                {
                    MyIcon = Icon.FromHandle(handles[i]);
                    Icons[i] = GetManagedIcon(ref MyIcon);
                }
                //return the array of icons
                return Icons;
            }

            /// <summary>
            /// Extract a specific icon by its index
            /// </summary>
            /// <param name="Filename">full path to the file (*.exe, *.dll, *.ico)</param>
            /// <param name="Size">IconSize enum</param>
            /// <param name="Index">index of the icon</param>
            /// <returns>*.net Icon class</returns>
            public static Icon IconFromFile(string Filename, IconSize Size, int Index)
            {
                int IconCount = Shell32.ExtractIconEx(Filename, -1, null, null, 0);
                // Returns null when the file has no icons or Index is past the last one.
                if (IconCount <= 0 || Index >= IconCount) return null;
                IntPtr[] handle = new IntPtr[1];
                Icon MyIcon;
                if (Size == IconSize.Small)
                    Shell32.ExtractIconEx(Filename, Index, null, handle, 1);
                else
                    Shell32.ExtractIconEx(Filename, Index, handle, null, 1);

                MyIcon = Icon.FromHandle(handle[0]);                
                return GetManagedIcon(ref MyIcon);
            }

            /// <summary>
            /// Extract a icon from File Extension
            /// </summary>
            /// <param name="Extension">ex .exe or exe</param>
            /// <param name="Size">Icon Size</param>
            /// <returns>System.Drawing.Icon</returns>
            public static Icon IconFromExtension(string Extension, IconSize Size)
            {
                try
                {
                    SHFILEINFO _SHFILEINFO = new SHFILEINFO();
                    _SHFILEINFO = new SHFILEINFO();
                    // Accepts "exe" or ".exe". An empty string throws here and is caught, giving
                    // null.
                    if (Extension[0] != '.') Extension = '.' + Extension;

                    Shell32.SHGetFileInfo(Extension, 0,
                                         ref _SHFILEINFO,
                                         (uint)Marshal.SizeOf(_SHFILEINFO),
                                         SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | (uint)Size);
                    Icon MyIcon;
                    MyIcon = Icon.FromHandle(_SHFILEINFO.hIcon);
                    return GetManagedIcon(ref MyIcon);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Extracts an icon from the resources of calling assembly
            /// </summary>
            /// <param name="ResourceName">Name of the resource</param>
            /// <returns>*.net Icon class</returns>
            public static Icon IconFromResource(string ResourceName)
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly .GetCallingAssembly();
                return new Icon(asm.GetManifestResourceStream(ResourceName));
            }

            /// <summary>
            /// Save an Icon from an Image
            /// </summary>
            /// <param name="SourceImage">Image source</param>
            /// <param name="IconFilename">full path to save *.ico file</param>
            /// <param name="DestenationIconSize">LARGE or SMALL</param>
            public static void  SaveIconFromImage(Image SourceImage, string IconFilename, IconSize DestenationIconSize)
            {
                Size IconBounds;
                if(DestenationIconSize ==IconSize.Large )
                     IconBounds = new Size (32,32);
                else
                    IconBounds = new Size (16,16);
                // The image is stretched to a fixed 32x32 or 16x16 without keeping its aspect
                // ratio.
                Bitmap TempBitmap = new Bitmap (SourceImage,IconBounds);

                Icon TempIcon = Icon.FromHandle(TempBitmap.GetHicon());
                FileStream I_Filestream = new FileStream(IconFilename, FileMode.Create);
                TempIcon.Save (I_Filestream);
                I_Filestream.Close();
            }
            /// <summary>
            /// Save an Icon from an *.net Icon Class
            /// </summary>
            /// <param name="IconFilename">full path to save *.ico file</param>
            public static void SaveIcon(Icon SourceIcon, string IconFilename)
            {
                FileStream I_Filestream = new FileStream(IconFilename, FileMode.Create);
                SourceIcon.Save(I_Filestream);
                I_Filestream.Close();
            }

            /// <summary>
            /// Copies the icon into a managed Icon, then destroys the native handle. The Icon
            /// passed in must not be used afterwards.
            /// </summary>
            public static Icon GetManagedIcon(ref Icon UnmanagedIcon)
            {
                Icon ManagedIcon = (Icon)UnmanagedIcon.Clone();
                User32.DestroyIcon(UnmanagedIcon.Handle);
                return ManagedIcon;
            }
        }
    }
}
