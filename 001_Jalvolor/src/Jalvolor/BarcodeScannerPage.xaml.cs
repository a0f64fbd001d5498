/*
 * Shows a camera scanner and reports the first non-blank decoded value, trimmed, through
 * CodeScanned, or raises Cancelled when the cancel button is tapped. The _handled flag limits the
 * page to a single report, and StopScanning sets it as well as releasing the camera.
 */
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace Jalvolor;

public partial class BarcodeScannerPage : ContentPage {
    private bool _handled;

    public event Action<string>? CodeScanned;
    public event Action? Cancelled;

    public BarcodeScannerPage() {
        InitializeComponent();
    }

    private void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e) {
        var value = e.Results?.FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(value)) {
            return;
        }

        // The flag is checked inside the main-thread callback, so several detections queued close
        // together still raise CodeScanned only once.
        MainThread.BeginInvokeOnMainThread(() => {
            if (_handled) {
                return;
            }

            _handled = true;
            CameraView.IsDetecting = false;
            CodeScanned?.Invoke(value.Trim());
        });
    }

    internal void StopScanning() {
        _handled = true;
        CameraView.IsDetecting = false;
        CameraView.Handler?.DisconnectHandler();
    }

    private void OnCancelClicked(object? sender, EventArgs e) {
        // After a scan or StopScanning, cancel does nothing, so listeners never receive both
        // outcomes.
        if (_handled) {
            return;
        }

        _handled = true;
        Cancelled?.Invoke();
    }
}
