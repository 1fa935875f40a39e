/*
 * Runs PhotoTransformer3.exe as a child process on a generated photo and checks its exit code, the
 * saved image's size and sampled pixel colours, and photo_transformer.log. xUnit builds a new
 * instance per test, so each test gets its own temporary folder, deleted in Dispose. Run makes
 * that folder the working directory, so every file name is relative to it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace PhotoTransformer3.Tests {
    // Starts PhotoTransformer3.exe as the kiosk does, in a folder of its own, on an 80x40 photo:
    // red on the left half, blue on the right, with a yellow 10x10 square at the top left corner.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// A random name keeps concurrent test instances apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Null leaves the child's environment as inherited; when set, it becomes LC_ALL.
        /// </summary>
        string _language;

        public ProgramTests() {
            Directory.CreateDirectory(_dir);
            using (var photo = new Bitmap(80, 40)) {
                using (Graphics g = Graphics.FromImage(photo)) {
                    g.Clear(Color.Red);
                    g.FillRectangle(Brushes.Blue, 40, 0, 40, 40);
                    g.FillRectangle(Brushes.Yellow, 0, 0, 10, 10);
                }
                photo.Save(Path.Combine(_dir, "photo.jpg"), ImageFormat.Jpeg);
            }
        }

        public void Dispose() {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Arguments are joined by single spaces without quoting, so none may contain a space;
        /// returns the exit code.
        /// </summary>
        int Run(params string[] args) {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhotoTransformer3.exe");
            var info = new ProcessStartInfo(exe, String.Join(" ", args)) { WorkingDirectory = _dir, UseShellExecute = false };
            if (_language != null)
                info.EnvironmentVariables["LC_ALL"] = _language;
            using (Process process = Process.Start(info)) {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Empty when no log was written, so a test can assert that a run logged nothing.
        /// </summary>
        string Log() {
            var file = Path.Combine(_dir, "photo_transformer.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        Bitmap Output(string name) {
            return new Bitmap(Path.Combine(_dir, name));
        }

        /// <summary>
        /// Each channel may be off by up to 39, since JPEG compression shifts colours.
        /// </summary>
        static void AssertColor(Color expected, Color actual) {
            Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40,
                "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void RotationTurnsThePhotoClockwise() {
            // Clockwise, source (x, y) lands at (39 - y, x) in the 40x80 result: the yellow square
            // moves to x 30..39, y 0..9, and the blue right half moves to rows 40..79.
            Assert.Equal(0, Run("photo.jpg", "rotation", "90", "out.jpg"));
            using (Bitmap output = Output("out.jpg")) {
                Assert.Equal(new Size(40, 80), output.Size);
                AssertColor(Color.Yellow, output.GetPixel(35, 5));
                AssertColor(Color.Blue, output.GetPixel(20, 60));
            }
            Assert.Equal("", Log());
        }

        [Fact]
        public void RotationByAnotherAngleIsLoggedAndLeavesThePhotoUnturned() {
            // An angle of 45 is only logged: the exit code is 0 and the photo is saved unturned.
            Assert.Equal(0, Run("photo.jpg", "rotation", "45", "out.jpg"));
            using (Bitmap output = Output("out.jpg")) {
                Assert.Equal(new Size(80, 40), output.Size);
                AssertColor(Color.Yellow, output.GetPixel(5, 5));
            }
            Assert.Contains("Warning - the rotation must be equal to 0, 90, 180 or 270 degree 45' is not valid.", Log());
        }

        [Fact]
        public void CropCutsTheArea() {
            // Read as x, y, width, height: output (2,2) comes from source (7,2), yellow; (20,20)
            // from (25,20), red; (38,20) from (43,20), blue.
            Assert.Equal(0, Run("photo.jpg", "crop", "5", "0", "40", "30", "out.jpg"));
            using (Bitmap output = Output("out.jpg")) {
                Assert.Equal(new Size(40, 30), output.Size);
                AssertColor(Color.Yellow, output.GetPixel(2, 2));
                AssertColor(Color.Red, output.GetPixel(20, 20));
                AssertColor(Color.Blue, output.GetPixel(38, 20));
            }
            Assert.Equal("", Log());
        }

        [Fact]
        public void CropOutsideThePhotoIsLoggedAndClamped() {
            // y -5 becomes 0 and the size shrinks to what fits from (60,0), which is 20x40 and all
            // blue.
            Assert.Equal(0, Run("photo.jpg", "crop", "60", "-5", "50", "50", "out.jpg"));
            using (Bitmap output = Output("out.jpg")) {
                Assert.Equal(new Size(20, 40), output.Size);
                AssertColor(Color.Blue, output.GetPixel(10, 20));
            }
            Assert.Contains("Warning - the position coordinates of the crop area", Log());
            Assert.Contains("Warning - the size of the crop area", Log());
        }

        [Fact]
        public void FullFrameCentresThePhotoOnAWhiteCanvas() {
            // The output is the 120x60 canvas with the photo offset by (20,10): (25,15) shows
            // source (5,5), yellow, (95,45) shows (75,35), blue, and (10,5) and (110,55) fall in
            // the white border.
            Assert.Equal(0, Run("photo.jpg", "crop", "80", "40", "120", "60", "fullframe", "out.jpg"));
            using (Bitmap output = Output("out.jpg")) {
                Assert.Equal(new Size(120, 60), output.Size);
                AssertColor(Color.White, output.GetPixel(10, 5));
                AssertColor(Color.Yellow, output.GetPixel(25, 15));
                AssertColor(Color.Blue, output.GetPixel(95, 45));
                AssertColor(Color.White, output.GetPixel(110, 55));
            }

            // A machine whose culture writes decimals with a comma still reads them with a point
            _language = "de_DE.UTF-8";
            // The .5 fractions do not grow the output to 121x61.
            Assert.Equal(0, Run("photo.jpg", "crop", "80.5", "40.5", "120.5", "60.5", "fullframe", "decimal.jpg"));
            using (Bitmap output = Output("decimal.jpg")) {
                Assert.Equal(new Size(120, 60), output.Size);
            }
        }

        [Fact]
        public void RedeyeSavesThePhotoAgainAsItsNinthArgument() {
            // Seven numbers follow redeye, which puts the output name ninth; only size and colours
            // are checked.
            Assert.Equal(0, Run("photo.jpg", "redeye", "1", "2", "3", "4", "5", "6", "7", "out.jpg"));
            using (Bitmap output = Output("out.jpg")) {
                Assert.Equal(new Size(80, 40), output.Size);
                AssertColor(Color.Yellow, output.GetPixel(5, 5));
                AssertColor(Color.Blue, output.GetPixel(60, 20));
            }
        }

        [Fact]
        public void MissingPhotoIsLoggedAndFails() {
            // 255 marks failure, and no output is written.
            Assert.Equal(255, Run("missing.jpg", "rotation", "90", "out.jpg"));
            Assert.Contains("Error - file 'missing.jpg' does not exist.", Log());
            Assert.False(File.Exists(Path.Combine(_dir, "out.jpg")));
        }

        [Fact]
        public void UnknownTransformationIsLogged() {
            // An unknown transformation is logged but still exits with 0 and saves nothing.
            Assert.Equal(0, Run("photo.jpg", "blur", "out.jpg"));
            Assert.Contains("Error - the transformation 'blur' is invalid.", Log());
            Assert.False(File.Exists(Path.Combine(_dir, "out.jpg")));
        }

        [Fact]
        public void UnhandledErrorIsLoggedAndFails() {
            // A non-numeric angle reaches the catch-all handler, which exits with 255 and logs the
            // arguments joined by commas.
            Assert.Equal(255, Run("photo.jpg", "rotation", "ninety", "out.jpg"));
            Assert.Contains("Unhandled error : ", Log());
            Assert.Contains("args: photo.jpg,rotation,ninety,out.jpg", Log());
        }
    }
}
