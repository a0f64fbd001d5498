using System.Windows.Input;
using Jalvolor.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using WelleLia;
using WelleLia.Enums;
using WelleLia.Services;

namespace Jalvolor.ViewModels;

/// <summary>
/// The login form: a 33-character auth token, typed, pasted, taken from the clipboard or scanned;
/// logging in starts the client and saves the token once the server accepts it.
/// </summary>
public class LoginViewModel : BaseViewModel
{
    private const int TokenLength = 33;
    private string _token = string.Empty;
    private string _errorMessage = string.Empty;

    public event Action? LoginSucceeded;
    public event Action? ScanRequested;

    public LoginViewModel()
    {
        LoginCommand = new Command(Login);
        ScanCommand = new Command(() => ScanRequested?.Invoke());
    }

    public string Token
    {
        get => _token;
        set
        {
            if (SetProperty(ref _token, value ?? string.Empty))
            {
                ErrorMessage = string.Empty;
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public ICommand LoginCommand
    {
        get;
    }

    public ICommand ScanCommand
    {
        get;
    }

    public static bool TryGetSavedToken(out string token) =>
        AppPreferencesService.AuthTokens.TryGetToken(out token);

    public void Reset()
    {
        Token = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Fills an empty form with the clipboard's text when that text is a token; anything else on the
    /// clipboard is left alone.
    /// </summary>
    public async Task TryAutoFillFromClipboardAsync()
    {
        if (!string.IsNullOrWhiteSpace(Token))
        {
            return;
        }
        try
        {
            if (!Clipboard.Default.HasText)
            {
                return;
            }
            var text = (await Clipboard.Default.GetTextAsync())?.Trim();
            if (text is { Length: TokenLength })
            {
                Token = text;
            }
        }
        catch (Exception ex) when (ex is NotImplementedException or NotSupportedException or FeatureNotSupportedException)
        {
            // No clipboard on this platform.
        }
    }

    private async void Login()
    {
        var token = Token.Trim();
        if (token.Length != TokenLength)
        {
            ErrorMessage = $"An auth token has {TokenLength} characters.";
            return;
        }
        var client = new JalvolorClient();
        client.StartJalvolor(token);
        // A refused token stops the client and stays on the form with the server's reason.
        while (JalvolorClient.ConnectionStatus != ConnectionStatus.Connected)
        {
            if (SocketClient.Refusal is { } refusal)
            {
                client.StopJalvolor();
                ErrorMessage = refusal;
                return;
            }
            await Task.Delay(200);
        }
        AppPreferencesService.AuthTokens.SaveToken(token);
        LoginSucceeded?.Invoke();
    }
}
