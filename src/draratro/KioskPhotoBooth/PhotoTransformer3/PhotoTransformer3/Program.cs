/*
 * Loads the photo named by the first argument, applies the transformation named by the second, and
 * writes the result as a JPEG. For the redeye, crop and rotation paths, Main reads the original's
 * property items (EXIF) first. It then loads a redrawn pixel copy and writes those items back
 * before saving, so metadata such as orientation survives. The color path instead renders the file
 * through WPF pixel-shader effects into a RenderTargetBitmap, using the loaded bitmap only for its
 * size. Numbers are parsed with a "." decimal separator, clamped by the CheckArg overloads and
 * logged as warnings when out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Resources;
using System.Reflection;

using System.Globalization;
using KioskEffectLibrary;

namespace PhotoTransformer3 {
    class Program {
        /// <summary>
        /// Mode names accepted by SetColorTransformations; each one has a matching case in its
        /// effect switch.
        /// </summary>
        static string[] ColorModes = new[] { "normal", "sepia", "blackwhite" };

        /// <summary>
        /// Relative path, so the log is appended in the current working directory.
        /// </summary>
        const string PHOTO_TRANSFORMER_LOG_FILE = "photo_transformer.log";

        /// <summary>
        /// Set once at the start of Main and used by every parse, so "1.5" reads the same under any
        /// installed UI culture.
        /// </summary>
        static NumberFormatInfo _ni;

        /// <summary>
        /// WPF controls, effects and RenderTargetBitmap used by the color path need a
        /// single-threaded apartment thread.
        /// </summary>
        [STAThread()]
        static int Main(string[] args) {
            // Cloned because a culture's own NumberFormat can be read-only, which would make the
            // separator assignment throw.
            _ni = (NumberFormatInfo)CultureInfo.InstalledUICulture.NumberFormat.Clone();
            _ni.NumberDecimalSeparator = ".";

            Bitmap image = null;
            // Looked up once and shared by every Save call below; quality 100 is the highest JPEG
            // quality level.
            var encoder = GetEncoderInfo("image/jpeg");
            EncoderParameters encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);

            try {
                // Read before LoadBitmap because the redrawn copy it returns carries none of the
                // original property items.
                var propertyItems = ExtractExifInfos(args[0]);
                image = LoadBitmap(args[0]);

                if (image == null) return -1;

                // Argument layout per mode: color takes mode, contrast, brightness and destination
                // in args[2..5]; crop takes x, y, w, h in args[2..5] then the destination;
                // rotation takes degrees in args[2] and the destination in args[3]; redeye saves
                // to args[9].
                switch (args[1]) {
                    case "redeye":
                        SetExifInfos(image, propertyItems);
                        // The redeye path only re-saves the loaded pixels with their EXIF data; no
                        // pixel change is made here.
                        image.Save(args[9], encoder, encoderParameters);
                        break;
                    case "color":
                        SetColorTransformations(image, args[0], args[5], args[2], args[3], args[4]);
                        break;
                    case "crop":
                        // Fewer than eight arguments selects a plain crop; eight or more selects
                        // the padded full-frame layout with the destination in args[7].
                        if (args.Length < 8) {
                            image = CropImage(image, args[2], args[3], args[4], args[5]);
                            SetExifInfos(image, propertyItems);
                            image.Save(args[6], encoder, encoderParameters);
                        } else {
                            image = FullFrameImage(image, args[2], args[3], args[4], args[5], args[6]);
                            SetExifInfos(image, propertyItems);
                            image.Save(args[7], encoder, encoderParameters);
                        }
                        break;
                    case "rotation":
                        image = RotateImage(image, args[2]);
                        SetExifInfos(image, propertyItems);
                        image.Save(args[3], encoder, encoderParameters);
                        break;
                    default:
                        Log("Error - the transformation '" + args[1] + "' is invalid.", false);
                        break;
                }
            }
            catch (Exception e) {
                // Includes the raw arguments so a failing call can be repeated from the log.
                var message = "Unhandled error : " + e.Message + "\n" + e.StackTrace + "\nargs: " + String.Join(",", args);
                Log(message, true);
                return -1;
            }
            finally {
                // Disposes whichever Bitmap image refers to when control leaves the try block.
                if (image != null)
                    image.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Each item, including the orientation tag when present, is set on the target bitmap one
        /// by one.
        /// </summary>
        private static void SetExifInfos(Bitmap image, IEnumerable<PropertyItem> propertyItems) {
            // Set Exif infos to ensure correct print rotation
            foreach (PropertyItem info in propertyItems) {
                image.SetPropertyItem(info);
            }
        }

        /// <summary>
        /// The Bitmap is opened only to read PropertyItems and is disposed at once, releasing the
        /// lock GDI+ holds on the file; returns null when the file is missing.
        /// </summary>
        private static IEnumerable<PropertyItem> ExtractExifInfos(String fileName) {

            // Check file existence
            if (!File.Exists(fileName)) {
                Log("Error - file '" + fileName + "' does not exist.", false);
                return null; // Error
            }

            // Load image
            Bitmap image = new Bitmap(fileName);

            // Extract Exif infos from image
            PropertyItem[] propertyItems = image.PropertyItems;

            // Close image
            image.Dispose();

            return propertyItems;
        }

        /// <summary>
        /// Draws the decoded image into a new Bitmap of the same pixel size so the result no longer
        /// depends on the file stream, which closes when the using block ends.
        /// </summary>
        private static Bitmap LoadBitmap(string fileName) {

            // Check file existence
            if (!File.Exists(fileName)) {
                // Unlike the other existence checks, this one also writes the message to standard
                // error.
                Log("Error - file '" + fileName + "' does not exist.", true);
                return null; // Error
            }

            // Load image
            Bitmap result;
            using (FileStream fs = new FileStream(fileName, FileMode.Open))
            {
                Bitmap bmp = new Bitmap(fs);
                result = new Bitmap(bmp.Width, bmp.Height);
                using (Graphics gr = Graphics.FromImage(result))
                    gr.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                bmp.Dispose();
            }
            return result;
        }

        private static void SetColorTransformations(Bitmap bitmap, string fileName, string destinationFileName, string colorMode, string contrast, string brightness) {
            // Check file existence
            if (!File.Exists(fileName))
            {
                Log("Error - file '" + fileName + "' does not exist.", false);
            }

            // Check color mode validity
            var validMode = false;
            foreach (var mode in ColorModes)
                if (mode == colorMode)
                {
                    validMode = true;
                    break;
                }
            if (!validMode)
            {
                Log("Error - the color mode '" + colorMode + "' is not valid.", false);
            }

            // A non-integer string throws here and ends in Main's catch, which returns -1.
            int brightn = int.Parse(brightness, _ni);
            var valid = true;
            // Clamps to the range, e.g. 150 becomes 100 and a warning is logged.
            CheckArg(ref brightn, -100, 100, ref valid);
            if (!valid)
            {
                Log("Warning - changing the brightness by '" + brightness + "' is not valid.", false);
            }

            int contr = int.Parse(contrast, _ni);
            valid = true;
            CheckArg(ref contr, -100, 100, ref valid);
            if (!valid)
            {
                Log("Warning - changing the contrast by '" + contrast + "' is not valid.", false);
            }
            // Apply transformation
            StackPanel stackPanel = new StackPanel();
            StackPanel subPanel = new StackPanel();
            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            BitmapImage srcImg;
            try {
                // If decoding with the embedded color profile throws ArgumentException, the file
                // is decoded again with the profile ignored.
                srcImg = LoadImage(fileName, false);
            } catch (ArgumentException) {
                srcImg = LoadImage(fileName, true);
            }
            img.Source = srcImg;

            // Nesting the image in two panels lets three effects stack: brightness/contrast on the
            // image, grayscale on the inner panel, sepia on the outer one.
            subPanel.Children.Add(img);
            stackPanel.Children.Add(subPanel);

            switch(colorMode)
            {
                case "normal":
                    stackPanel.Effect = null;
                    subPanel.Effect = null;
                    break;

                // Sepia is applied to the already grayscale output of the inner panel.
                case "sepia":
                    stackPanel.Effect = new SepiaEffect();
                    subPanel.Effect = new BlackAndWhiteEffect();
                    break;

                case "blackwhite":
                    stackPanel.Effect = null;
                    subPanel.Effect = new BlackAndWhiteEffect();
                    break;
            }

            // Worked values: brightness 20 gives 0.2 and -100 gives -1.0; contrast -100 gives 0.0,
            // 0 gives 1.0 and 100 gives 2.0.
            double brightnessFactor = brightn/100.0;
            double contrastFactor = (contr + 100) / 100.0;

            img.Effect = new BrightnessContrastEffect() { Brightness = brightnessFactor, Contrast = contrastFactor };

            // Save result
            SaveImage(stackPanel, bitmap, destinationFileName);
        }

        /// <summary>
        /// CacheOption OnLoad makes EndInit decode the whole stream, so the stream can be closed
        /// when the using block ends and the image stays usable.
        /// </summary>
        private static BitmapImage LoadImage(string fileName, bool ignoreColorProfile) {
            BitmapImage result = new BitmapImage();
            using (FileStream fs = new FileStream(fileName, FileMode.Open))
            {
                result.BeginInit();
                result.StreamSource = fs;
                if (ignoreColorProfile)
                    result.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.EndInit();
            }
            return result;
        }

        /// <summary>
        /// Renders at 96 dpi so one device-independent unit equals one pixel and the output matches
        /// the source bitmap's size; Measure and Arrange must run before Render, or the panels have
        /// no layout size.
        /// </summary>
        private static void SaveImage(UIElement control, Bitmap bitmap, string destinationFileName) {
            // Convert image to Bitmap class
            System.Windows.Size canSize = new System.Windows.Size(bitmap.Width, bitmap.Height);
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)canSize.Width, (int)canSize.Height, 96d, 96d, PixelFormats.Default);
            control.Measure(canSize);
            control.Arrange(new Rect(canSize));
            rtb.Render(control);
            JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 100 };
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using (Stream imageFile = File.Open(destinationFileName, FileMode.Create)) {
                encoder.Save(imageFile);
            }
        }

        /// <summary>
        /// x and y are clamped to [0, size], then w and h to [1, remaining size]; e.g. on a
        /// 1000-pixel-wide image, x=900 and w=300 give w=100.
        /// </summary>
        private static Bitmap CropImage(Bitmap image, string x, string y, string w, string h) {
            Bitmap result = null;

            int xx = int.Parse(x, _ni);
            int yy = int.Parse(y, _ni);
            var valid = true;
            CheckArg(ref xx, 0, image.Width, ref valid);
            CheckArg(ref yy, 0, image.Height, ref valid);
            if (!valid)
            {
                Log("Warning - the position coordinates of the crop area must be between 0 and the size of the image(" + image.Width + ", " + image.Height + "), 'x: " + x + ", y: " + y + "' is not valid.", false);
            }

            int ww = int.Parse(w, _ni);
            int hh = int.Parse(h, _ni);
            valid = true;
            CheckArg(ref ww, 1, image.Width - xx, ref valid);
            CheckArg(ref hh, 1, image.Height - yy, ref valid);
            if (!valid)
            {
                Log("Warning - the size of the crop area must be at least 1 pixel and smaller than the size of the image ( "
                    + image.Width + "x" + image.Height + " ) starting at x:" + xx + " y:" + yy + ", 'width: " + w + ", height: " + h + "' is not valid.", false);
            }

            // Crop image
            Rectangle cropRect = new Rectangle(xx, yy, ww, hh);
            // Clone copies the rectangle into a new Bitmap with the source pixel format.
            result = image.Clone(cropRect, image.PixelFormat);

            return result;
        }

        /// <summary>
        /// Values are parsed as floats and truncated, so "12.7" becomes 12. The result is a white
        /// ww x hh canvas with the unscaled image drawn at ((ww-xx)/2, (hh-yy)/2); e.g. ww=1200 and
        /// xx=1000 put its left edge at 100.
        /// </summary>
        private static Bitmap FullFrameImage(Bitmap image, string x, string y, string w, string h, string isFullFrame)
        {
            Bitmap result = null;

            int xx = (int)float.Parse(x, _ni);
            int yy = (int)float.Parse(y, _ni);
            int ww = (int)float.Parse(w, _ni);
            int hh = (int)float.Parse(h, _ni);

            result = new Bitmap(ww, hh);

            using (Graphics canvas = Graphics.FromImage(result))
            {
                canvas.Clear(System.Drawing.Color.White);
                canvas.DrawImage(image, new System.Drawing.Point((ww - xx) / 2, (hh - yy) / 2));
            }

            return result;
        }

        /// <summary>
        /// An angle other than 0, 90, 180 or 270 is reset to 0 with a warning, which leaves the
        /// image unchanged; RotateFlip changes the image in place and the same object is returned.
        /// </summary>
        private static Bitmap RotateImage(Bitmap image, string deg) {
            int rot = int.Parse(deg, _ni);
            var valid = true;
            CheckArg(ref rot, 0, 90, 180, 270, ref valid);
            if (!valid)
            {
                Log("Warning - the rotation must be equal to 0, 90, 180 or 270 degree " + deg + "' is not valid.", false);
            }
            
            // Rotate image
            switch (rot)
            {
                case 90:
                    image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;

                case 180:
                    image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;

                case 270:
                    image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
            }

            return image;
        }

        /// <summary>
        /// Moves arg to the nearer bound and clears valid; valid is never set back to true, so
        /// callers reset it before each group of checks.
        /// </summary>
        static void CheckArg(ref int arg, int min, int max, ref bool valid) {
            if (arg < min) {
                arg = min; valid = false;
            } else if (arg > max) {
                arg = max; valid = false;
            }
        }

        /// <summary>
        /// Float form of the same clamping rule.
        /// </summary>
        static void CheckArg(ref float arg, float min, float max, ref bool valid) {
            if (arg < min) {
                arg = min; valid = false;
            } else if (arg > max) {
                arg = max; valid = false;
            }
        }

        /// <summary>
        /// A value matching none of the four allowed values is replaced by the first one.
        /// </summary>
        static void CheckArg(ref int arg, int check1, int check2, int check3, int check4, ref bool valid) {
            if (arg != check1 && arg != check2 && arg != check3 && arg != check4)
            {
                arg = check1; valid = false;
            }
        }

        /// <summary>
        /// Appends one line with the entry assembly's version and the local time; output also
        /// echoes the message to standard error, and any failure is swallowed so logging cannot end
        /// the run.
        /// </summary>
        public static void Log(string message, bool output = false) {
            try {
                // Log message in local file
                TextWriter tw = new StreamWriter(PHOTO_TRANSFORMER_LOG_FILE, true);
                tw.WriteLine("App version: " + Assembly.GetEntryAssembly().GetName().Version + " - Time: " + DateTime.Now.ToString() + " - Message: " + message);
                tw.Close();

                if (output)
                    Console.Error.WriteLine(message);
            } catch {
            }
        }

        /// <summary>
        /// Searches the installed GDI+ encoders for an exact MIME type match and returns null when
        /// none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType) {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
    }
}
