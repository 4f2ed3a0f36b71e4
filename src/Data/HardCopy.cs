using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;      // for "DllImport"
using System.Text;

namespace Zalrotor.Oscilloscope.Data
{
    /// <summary>
    /// Holds screen capture image bytes as received, together with the identification of the
    /// instrument they are reported as coming from.
    /// </summary>
    public class HardCopy
    {
        /// <summary>
        /// Output file image formats.
        /// </summary>
        public enum SaveFormat
        {
            /// <summary>Save the file in Microsoft Bitmap format.</summary>
            BMP = 0,
            /// <summary>Save the file in Portable Network Graphics format.</summary>
            PNG,
            /// <summary>Save the file in Joint Photographic Experts Group format.</summary>
            JPEG,
        }

        byte[] _hardCopyData;

        public DorteVelIdentification Identification { get; private set; }

        protected HardCopy(byte[] hardCopyData)
        {
            // When no identification is supplied, this fixed identity is filled in so that
            // Identification is never null.
            Identification = new DorteVelIdentification()
            {
                Manufacturer = "Zalrotor",
                Model = "DorteVel",
                SerialNumber = "0",
                SoftwareRevision = "1.0"
            };

            _hardCopyData = hardCopyData;
        }

        protected HardCopy(DorteVelIdentification identification, byte[] hardCopyData)
        {
            Identification = identification;
            _hardCopyData = hardCopyData;
        }

        

        /// <summary>
        /// Create an image object from a byte array containing hardcopy image data.
        /// </summary>
        /// 
        /// <returns>
        /// Image object containing the screen capture.
        /// </returns>
        public Image ToImage()
        {
            // The image reads from its stream for as long as it lives, so the stream is left open.
            return Image.FromStream(new MemoryStream(_hardCopyData));
        }

        /// <summary>
        /// Save the screen capture to a file in the specified format.
        /// </summary>
        /// 
        /// <param name="pathtofile">
        /// File path and name to use for saving the screen capture.  Any existing file with this name and path will be overwritten.
        /// </param>
        /// 
        /// <param name="saveFormat">
        /// Image output format to use when saving the screen capture file.  Supported image formats are Windows Bitmap, PNG, and JPEG.
        /// </param>
        public void SaveToFile(string pathtofile, SaveFormat saveFormat)
        {
            using (Image img = ToImage())
            {
                // A 1-bit indexed image requested as BMP is written as the stored bytes unchanged,
                // skipping the decode and re-encode.
                if (saveFormat == SaveFormat.BMP && img.PixelFormat == PixelFormat.Format1bppIndexed)
                {
                    using (FileStream fStream = new FileStream(pathtofile, FileMode.Create))
                    {
                        fStream.Write(_hardCopyData, 0, _hardCopyData.Length);
                        return;
                    }
                }

                // Create a new bitmap with 24 bits per pixel color depth.    
                int width = (img.Width > 640) ? img.Width : 640;
                // The output is never smaller than 640x480 in either dimension, and a smaller
                // capture is stretched to fit. For example, 320x240 is drawn at 640x480, and
                // 800x300 becomes 800x480.
                int height = (img.Height > 480) ? img.Height : 480;

                // Graphics.FromImage cannot draw onto an indexed pixel format, so the target is
                // 24-bit RGB whatever the source format.
                Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);

                // Copy the current hardcopy image into a 24bit color depth bitmap    
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.DrawImage(img, new Rectangle(0, 0, bmp.Width, bmp.Height));
                }

                // Save the bitmap object into a new file
                using (FileStream fStream = new FileStream(pathtofile, FileMode.Create))
                {
                    switch (saveFormat)
                    {
                        case SaveFormat.BMP:
                            bmp.Save(fStream, ImageFormat.Bmp);
                            break;
                        case SaveFormat.PNG:
                            bmp.Save(fStream, ImageFormat.Png);
                            break;
                        case SaveFormat.JPEG:
                            ImageCodecInfo jpgEncoder = GetEncoder(ImageFormat.Jpeg);

                            System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
                            EncoderParameters myEncoderParameters = new EncoderParameters(1);
                            // JPEG quality is fixed at 85 on the 0 to 100 scale.
                            EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 85L);
                            myEncoderParameters.Param[0] = myEncoderParameter;

                            bmp.Save(fStream, jpgEncoder, myEncoderParameters);
                            break;
                        default:
                            bmp.Save(fStream, ImageFormat.Bmp);
                            break;
                    }
                }
                // The bitmap is disposed only after the file stream has been closed, because Save
                // writes from it.
                bmp.Dispose();
            }
        }

        /// <summary>
        /// Returns null when no codec's FormatID matches the GUID of the requested format.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
    }
}
