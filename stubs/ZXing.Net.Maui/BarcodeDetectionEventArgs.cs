// Stand-in for ZXing.Net.Maui (the camera barcode reader, not served by the package feed): the
// detection results a CameraBarcodeReaderView reports.
namespace ZXing.Net.Maui;

public class BarcodeResult
{
    public string Value { get; init; } = string.Empty;

    public BarcodeFormat Format { get; init; }
}

public class BarcodeDetectionEventArgs : EventArgs
{
    public BarcodeDetectionEventArgs(BarcodeResult[] results)
    {
        Results = results;
    }

    public BarcodeResult[] Results { get; }
}
