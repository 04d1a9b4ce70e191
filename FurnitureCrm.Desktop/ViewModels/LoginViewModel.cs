/*
 * Drives a login form: it holds the typed username and password, lets the login command run only
 * when both are filled in and no request is pending, and sends them through the API service. When
 * the response carries an access token, it saves the "remember me" choice to settings and then
 * raises LoginSucceeded with the response. The constructor reads those settings back, so a
 * remembered password is decrypted with Windows DPAPI and filled in before the form is shown.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private string _username = "";
    private string _password = "";
    private string _errorMessage = "";
    private bool _isLoading;
    private bool _rememberMe;

    public LoginViewModel(ApiService apiService)
    {
        _apiService = apiService;
        // LoginAsync catches every exception itself, so nothing escapes from this async command
        // lambda; CanLogin is the command's can-execute check.
        LoginCommand = new RelayCommand(async _ => await LoginAsync(), _ => CanLogin());

        // This runs after the command exists, and the prefilled values go through the normal
        // setters, so bindings see them.
        LoadSavedCredentials();
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public string ServerLinkText
    {
        get
        {
            // Uri throws on a null, relative or malformed base URL; the catch turns that into a
            // plain label instead of a binding error. Only the host is shown, without scheme, port
            // or path.
            try
            {
                var host = new System.Uri(AppEnvironment.ApiBaseUrl).Host;
                return $"Сервер: {host} — сменить";
            }
            catch
            {
                return "Сменить сервер";
            }
        }
    }

    public ICommand LoginCommand { get; }

    /// <summary>
    /// The IsLoading check keeps a second login from starting while one is still pending;
    /// whitespace-only fields count as empty.
    /// </summary>
    private bool CanLogin() => !IsLoading && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);

    private void LoadSavedCredentials()
    {
        var settings = SettingsService.Load();
        // Stored values are applied only when RememberMe was saved as true, so a leftover username
        // is otherwise ignored.
        if (settings.Login.RememberMe)
        {
            Username = settings.Login.Username ?? "";
            Password = UnprotectPassword(settings.Login.Password ?? "");
            RememberMe = true;
        }
    }

    private static string ProtectPassword(string password)
    {
        // An empty password is saved as-is, with no encryption.
        if (string.IsNullOrEmpty(password)) return password;
        // The CurrentUser scope ties the encrypted bytes to the Windows account that wrote them,
        // and no extra entropy is passed.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    private static string UnprotectPassword(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored;
        // Text that is not Base64, or that this user cannot decrypt, is returned unchanged and
        // used as the password.
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (FormatException)
        {
            return stored;
        }
        catch (CryptographicException)
        {
            return stored;
        }
    }

    private async Task LoginAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = "";
            var result = await _apiService.LoginAsync(Username, Password);
            // A null response or an empty token counts as rejected credentials, not as a
            // connection error.
            if (result != null && !string.IsNullOrEmpty(result.AccessToken))
            {
                // Settings are loaded fresh so that only the Login section is overwritten and
                // other saved settings are kept.
                var settings = SettingsService.Load();
                if (RememberMe)
                {
                    settings.Login.Username = Username;
                    settings.Login.Password = ProtectPassword(Password);
                    settings.Login.RememberMe = true;
                }
                else
                {
                    settings.Login.Username = "";
                    settings.Login.Password = "";
                    settings.Login.RememberMe = false;
                }
                // The save happens before LoginSucceeded is raised, so the stored credentials are
                // written before any handler runs.
                SettingsService.Save(settings, immediate: true);
                LoginSucceeded?.Invoke(this, result);
            }
            else
            {
                ErrorMessage = "Неверный логин или пароль";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка соединения: {ex.Message}";
        }
        finally
        {
            // This runs even after an exception, so IsLoading is cleared and the command can run
            // again.
            IsLoading = false;
        }
    }

    public event EventHandler<AuthResponse>? LoginSucceeded;
}
