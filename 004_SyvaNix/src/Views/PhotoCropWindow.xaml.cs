/*
 * Lets the user pan and zoom a photo behind a fixed square frame and exports what the frame shows
 * as a square JPEG. The constructor loads the bitmap and sizes the displayed image so its shorter
 * side just fills the frame. The drag handlers and the wheel handler then change the translate
 * offset and the scale, and both pass the offset through SetTranslate, which limits it to half the
 * image's overhang past the frame. Save renders the frame element into a 512-pixel bitmap, encodes
 * it into ResultJpegBytes and closes with DialogResult true; Cancel closes with false.
 */
namespace SyvaNix.Views
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public partial class PhotoCropWindow : Window
    {
        private const double FrameSize = 280.0;
        private const double OutputSize = 512.0;

        private readonly BitmapImage _bitmap;
        private double _minScale;
        private double _scale;
        private bool _isDragging;
        private Point _dragStart;
        private double _dragStartX;
        private double _dragStartY;

        public byte[]? ResultJpegBytes { get; private set; }

        public PhotoCropWindow(string imagePath)
        {
            this.InitializeComponent();

            _bitmap = new BitmapImage();
            _bitmap.BeginInit();
            // OnLoad reads the whole image into memory during EndInit, so the pixel sizes used
            // below are available right away.
            _bitmap.CacheOption = BitmapCacheOption.OnLoad;
            _bitmap.UriSource = new Uri(imagePath);
            _bitmap.EndInit();

            this.PhotoImage.Source = _bitmap;

            // Smallest scale at which smaller dimension still fills FrameSize.
            _minScale = FrameSize / Math.Min(_bitmap.PixelWidth, _bitmap.PixelHeight);
            // The pixel size is used, not the DPI-based size, so file DPI does not change the
            // display; for example, a 1000x800 image gives minScale 280/800 = 0.35 and is shown at
            // 350x280.
            _scale = _minScale;
            this.ApplyScale();

            // Starting at zero offset leaves the image centered, which SetTranslate's symmetric
            // limits expect.
            this.ImageTranslate.X = 0;
            this.ImageTranslate.Y = 0;

            this.DiagText.Text =
                $"px={_bitmap.PixelWidth}x{_bitmap.PixelHeight} dpi={_bitmap.DpiX:F0}x{_bitmap.DpiY:F0} " +
                $"minScale={_minScale:F4} dispW={this.PhotoImage.Width:F0} dispH={this.PhotoImage.Height:F0}";
        }

        private void ApplyScale()
        {
            this.PhotoImage.Width = _bitmap.PixelWidth * _scale;
            this.PhotoImage.Height = _bitmap.PixelHeight * _scale;
        }

        private void CropArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            // The press point and the starting offset are kept so each move applies the total
            // delta since the press, not small steps added together.
            _dragStart = e.GetPosition(this);
            _dragStartX = this.ImageTranslate.X;
            _dragStartY = this.ImageTranslate.Y;
            ((UIElement)sender).CaptureMouse();
        }

        private void CropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
            ((UIElement)sender).ReleaseMouseCapture();
        }

        private void CropArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            Point pos = e.GetPosition(this);
            this.SetTranslate(
                _dragStartX + (pos.X - _dragStart.X),
                _dragStartY + (pos.Y - _dragStart.Y));
        }

        private void CropArea_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the sign of Delta matters, so each wheel event zooms by exactly 10 percent in
            // or out, whatever its magnitude.
            double factor = e.Delta > 0 ? 1.10 : (1.0 / 1.10);
            // Zoom stays between the fill-the-frame scale and four times that scale.
            _scale = Math.Clamp(_scale * factor, _minScale, _minScale * 4);
            this.ApplyScale();
            // Zooming out shrinks the allowed offset range, so the current offset is clamped
            // again.
            this.SetTranslate(this.ImageTranslate.X, this.ImageTranslate.Y);
        }

        private void SetTranslate(double x, double y)
        {
            // With a displayed width of 350 and frame 280, maxX is 35 and X may range from -35 to
            // 35; if the image is no wider than the frame, the offset is held at 0.
            double maxX = Math.Max(0, (this.PhotoImage.Width - FrameSize) / 2);
            double maxY = Math.Max(0, (this.PhotoImage.Height - FrameSize) / 2);
            this.ImageTranslate.X = Math.Clamp(x, -maxX, maxX);
            this.ImageTranslate.Y = Math.Clamp(y, -maxY, maxY);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // 512/280 is about 1.83, giving about 175.5 DPI, so the 280-unit frame renders to
            // exactly 512x512 pixels.
            double dpiFactor = OutputSize / FrameSize;
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                (int)OutputSize, (int)OutputSize,
                96.0 * dpiFactor, 96.0 * dpiFactor,
                PixelFormats.Pbgra32);

            // Renders the frame element as it appears, so the result holds only the part of the
            // image visible inside it.
            rtb.Render(this.CropFrame);

            JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 88 };
            encoder.Frames.Add(BitmapFrame.Create(rtb));

            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                this.ResultJpegBytes = ms.ToArray();
            }

            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
