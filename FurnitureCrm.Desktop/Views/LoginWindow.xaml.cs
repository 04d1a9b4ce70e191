using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Вход. Окно само доводит вход до главного окна: при запуске, после выхода и после
/// истечения сессии его создают только с ApiService.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly ApiService _apiService;
    private readonly LoginViewModel _viewModel;

    public LoginWindow(ApiService apiService)
    {
        InitializeComponent();
        _apiService = apiService;
        _viewModel = new LoginViewModel(apiService);
        DataContext = _viewModel;

        // PasswordBox не привязывается: сохранённый пароль модель подставила в конструкторе,
        // переносим его в поле, а ввод возвращаем в модель в OnPasswordChanged.
        PasswordBox.Password = _viewModel.Password;

        _viewModel.LoginSucceeded += OnLoginSucceeded;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordBox.Password;
    }

    private void OnServerLinkClick(object sender, RoutedEventArgs e)
    {
        // При сохранении окно смены сервера само перезапускает программу.
        new ServerSetupWindow(AppEnvironment.ApiBaseUrl, isChange: true) { Owner = this }.ShowDialog();
    }

    private async void OnLoginSucceeded(object? sender, AuthResponse auth)
    {
        // Пока грузятся права, второй вход не нажать.
        IsEnabled = false;
        // Права — до главного окна: его модель читает их в конструкторе.
        await AccessControl.Instance.LoadAsync(_apiService, auth.Role ?? "");

        var main = new MainWindow(_apiService, auth);
        Application.Current.MainWindow = main;
        main.Show();
        // Закрываем, а не прячем: главное окно должно стать Application.Current.Windows[0].
        Close();
    }
}
