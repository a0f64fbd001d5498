// Stand-in for ZXing.Net.Maui's BarcodeFormat (only the QR code the login page scans).
namespace ZXing.Net.Maui;

public enum BarcodeFormat
{
    QrCode
}
