using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop;

/// <summary>
/// Запуск: адрес сервера (впервые на этом компьютере) → название мастерской → проверка
/// обновления → окно входа. Дальше окна создают друг друга сами (вход → главное окно → выход → вход).
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // До окна входа программа живёт без открытых окон (ShutdownMode в App.xaml), поэтому
        // закрытие окна адреса или окна обновления её не завершает.
        if (string.IsNullOrWhiteSpace(AppEnvironment.ConfiguredServerUrl)
            && new ServerSetupWindow("", isChange: false).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        // Один клиент на всю работу: после выхода и истечения сессии окно входа получает его же.
        var api = new ApiService(AppEnvironment.ApiBaseUrl);
        await Brand.Instance.RefreshAsync(api);

        var updateService = new UpdateService(api);
        UpdateInfo? update = null;
        try
        {
            // Как и название мастерской: молчащий сервер не задерживает вход надолго.
            var check = updateService.CheckForUpdateAsync();
            if (await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(4))) == check)
                update = await check;
        }
        catch
        {
            // Сервер не ответил — без предложения обновления; ошибку соединения покажет вход.
        }
        if (update != null)
        {
            new UpdateWindow(updateService, update).ShowDialog();
            // «Обновить сейчас» уже запустил установщик и завершает программу.
            if (Dispatcher.HasShutdownStarted) return;
        }

        new LoginWindow(api).Show();
        // Дальше программа завершается, когда закрыто последнее окно (вход или главное).
        ShutdownMode = ShutdownMode.OnLastWindowClose;
    }
}
