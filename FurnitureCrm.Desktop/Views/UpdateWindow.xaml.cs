/*
 * Dialog that offers a new version and binds to itself as its own DataContext. UpdateNowCommand
 * hides the button, downloads through UpdateService while reporting percentages to Progress, and
 * then asks whether to close the application and run the installer. SkipCommand asks for
 * confirmation and closes the window. The _isDownloading and _downloadCompleted flags are plain
 * fields that ProgressText reads, so every change to them is followed by a manual change
 * notification for ProgressText.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace FurnitureCrm.Desktop.Views
{
    public partial class UpdateWindow : Window, INotifyPropertyChanged
    {
        private readonly UpdateService _updateService;
        private readonly UpdateInfo _updateInfo;
        private double _progress;
        private bool _isDownloading;
        private bool _showUpdateButton;
        private bool _downloadCompleted;

        public UpdateWindow(UpdateService updateService, UpdateInfo updateInfo)
        {
            InitializeComponent();
            _updateService = updateService;
            _updateInfo = updateInfo;

            UpdateMessage = $"Доступна новая версия {updateInfo.Version}";
            // When the update has no changelog, a generic list of changes is shown instead.
            Changelog = updateInfo.Changelog ?? "Что нового:\n- Исправлены ошибки\n- Улучшена производительность";
            ShowUpdateButton = true;

            SkipCommand = new RelayCommand(async _ => await Skip());
            UpdateNowCommand = new RelayCommand(async _ => await StartDownloadAsync());
            // Set last: UpdateMessage, Changelog and the commands raise no change.
            DataContext = this;
        }

        public string UpdateMessage { get; set; }
        public string Changelog { get; set; }
        public double Progress
        {
            get => _progress;
            // ProgressText embeds the percentage, so it is refreshed together with Progress.
            set { _progress = value; OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(ProgressText)); }
        }
        public string ProgressText
        {
            get
            {
                // The download state is checked first, and F0 rounds the percentage: 42.7 shows as
                // "43%".
                if (_isDownloading) return $"Загрузка... {Progress:F0}%";
                if (_downloadCompleted) return "Завершено!";
                return "";
            }
        }
        public bool ShowUpdateButton
        {
            get => _showUpdateButton;
            set { _showUpdateButton = value; OnPropertyChanged(nameof(ShowUpdateButton)); }
        }
        public ICommand SkipCommand { get; }
        public ICommand UpdateNowCommand { get; }

        private async Task StartDownloadAsync()
        {
            try
            {
                ShowUpdateButton = false;
                _isDownloading = true;
                OnPropertyChanged(nameof(ProgressText));

                // Progress<T> posts its callbacks to the synchronization context where it was
                // created, here the UI thread, so setting Progress can update bindings directly.
                var progress = new Progress<double>(p => Progress = p);
                var installerPath = await _updateService.DownloadUpdateAsync(_updateInfo, progress);

                // The download is marked as finished before the confirmation dialog opens, so the
                // text reads "Завершено!" while the user decides.
                _isDownloading = false;
                _downloadCompleted = true;
                OnPropertyChanged(nameof(ProgressText));

                var confirmed = await DialogService.ShowConfirmAsync(DialogService.UpdateIdentifier, "Обновление скачано. Закрыть приложение для установки?", "Готово");
                if (confirmed)
                {
                    Process.Start(installerPath);
                    // Shutdown ends the whole application, not only this window.
                    Application.Current.Shutdown();
                }
                else
                {
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog; otherwise WPF throws.
                    DialogResult = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // On failure the button returns so the user can retry, while Progress keeps its
                // last reported value.
                await DialogService.ShowErrorAsync(DialogService.UpdateIdentifier, $"Ошибка загрузки обновления:\n{ex.Message}", "Ошибка");
                ShowUpdateButton = true;
                _isDownloading = false;
                OnPropertyChanged(nameof(ProgressText));
            }
        }

        /// <summary>
        /// Declining the confirmation leaves the window open with nothing changed.
        /// </summary>
        private async Task Skip()
        {
            var confirmed = await DialogService.ShowConfirmAsync(DialogService.UpdateIdentifier, "Вы действительно хотите пропустить это обновление?", "Пропуск");
            if (confirmed)
            {
                DialogResult = false;
                Close();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
