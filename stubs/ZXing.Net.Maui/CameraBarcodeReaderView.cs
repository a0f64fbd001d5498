// Stand-in for ZXing.Net.Maui.Controls.CameraBarcodeReaderView (a camera is a device): the view
// takes camera frames through ProcessFrame, as a platform camera would hand them over, decodes
// them with ZXing.Net and raises BarcodesDetected while IsDetecting is set.
using Microsoft.Maui.Controls;
using ZXing.Common;

namespace ZXing.Net.Maui.Controls;

public class CameraBarcodeReaderView : View
{
    public static readonly BindableProperty IsDetectingProperty =
        BindableProperty.Create(nameof(IsDetecting), typeof(bool), typeof(CameraBarcodeReaderView), true);

    private readonly BarcodeReaderGeneric reader = new()
    {
        AutoRotate = true,
        Options = new DecodingOptions { TryHarder = true, PossibleFormats = [ZXing.BarcodeFormat.QR_CODE] }
    };

    public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

    public bool IsDetecting
    {
        get => (bool)GetValue(IsDetectingProperty);
        set => SetValue(IsDetectingProperty, value);
    }

    /// <summary>One camera frame in 32-bit BGRA; codes found in it are reported while detecting.</summary>
    public void ProcessFrame(byte[] bgra, int width, int height)
    {
        if (!IsDetecting)
        {
            return;
        }
        var source = new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var results = reader.DecodeMultiple(source);
        if (results is not { Length: > 0 })
        {
            return;
        }
        BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(results
            .Select(r => new BarcodeResult { Value = r.Text, Format = BarcodeFormat.QrCode })
            .ToArray()));
    }
}
