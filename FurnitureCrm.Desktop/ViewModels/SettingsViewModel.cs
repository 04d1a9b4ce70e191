/*
 * The settings window model covers two things: local database backup copies and the visible
 * columns of the orders table. Each change loads the settings through SettingsService, edits that
 * object and saves it at once, so nothing waits for an OK button. Backup runs go through the
 * shared LocalBackupCoordinator. The constructor subscribes to its Finished and RunningChanged
 * events, and RefreshStatus rebuilds the status line from the stored backup fields. Detach must be
 * called when the window closes to drop those subscriptions. Before each checkbox change, a column
 * item asks this model through a callback, which can refuse the change.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>
    /// One checkbox in the column list. The onChanging callback both decides whether a user change
    /// is kept and saves it.
    /// </summary>
    public class ColumnVisibilityItem : ViewModelBase
    {
        private readonly Func<ColumnVisibilityItem, bool, bool> _onChanging;
        private bool _isVisible;

        public ColumnVisibilityItem(string propertyName, string header, bool isVisible,
            Func<ColumnVisibilityItem, bool, bool> onChanging)
        {
            PropertyName = propertyName;
            Header = header;
            _isVisible = isVisible;
            _onChanging = onChanging;
        }

        public string PropertyName { get; }
        public string Header { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value) return;
                // A false result rejects the change, and _isVisible keeps its old value.
                if (!_onChanging(this, value))
                {
                    // Отмена в обработчике: рисуем состояние модели, а не то,
                    // что только что набрал пользователь
                    OnPropertyChanged(nameof(IsVisible));
                    return;
                }
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        // Меняет отметку без вызова обработчика
        public void SetSilently(bool value)
        {
            // Used after a bulk save that has already written the settings, so that the callback
            // does not save once per column.
            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    /// <summary>
    /// Окно настроек: резервные копии и колонки таблицы заказов. Копия в
    /// программе — не замена копий сервера: настоящие делает сервер, здесь
    /// только то, что страхует от поломки машины.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        private readonly LocalBackupCoordinator _coordinator;
        private bool _isEnabled;
        private string _folder;
        private string _statusText = "";
        private bool _statusIsError;
        private string _columnsStatus = "";

        public ObservableCollection<ColumnVisibilityItem> Columns { get; } = new();
        public ICommand ShowAllColumnsCommand { get; }

        public string ColumnsStatus
        {
            get => _columnsStatus;
            private set => SetProperty(ref _columnsStatus, value);
        }

        public SettingsViewModel(LocalBackupCoordinator coordinator)
        {
            _coordinator = coordinator;
            var backup = SettingsService.Load().Backup;
            _isEnabled = backup.Enabled;
            _folder = LocalBackupService.ResolveFolder(backup);
            foreach (var column in SettingsService.Load().OrdersTable.Columns)
            {
                Columns.Add(new ColumnVisibilityItem(column.PropertyName, column.Header,
                    column.IsVisible, OnColumnVisibilityChanging));
            }
            ShowAllColumnsCommand = new RelayCommand(_ => ShowAllColumns());
            // The run button is disabled while the coordinator is running. OnRunningChanged makes
            // WPF check this condition again.
            RunNowCommand = new RelayCommand(async _ => await RunNowAsync(),
                _ => !_coordinator.IsRunning);
            ChooseFolderCommand = new RelayCommand(_ => ChooseFolder());
            OpenFolderCommand = new RelayCommand(_ => OpenFolder());
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

            // While these handlers stay attached, the coordinator holds a reference to this view
            // model; Detach removes them.
            _coordinator.Finished += OnFinished;
            _coordinator.RunningChanged += OnRunningChanged;
            RefreshStatus();
        }

        public CompanySettingsViewModel? Company { get; set; }
        public DepartmentsSettingsViewModel? Departments { get; set; }
        public RolesSettingsViewModel? Roles { get; set; }

        /// <summary>
        /// The roles tab appears only when the caller has assigned a Roles view model.
        /// </summary>
        public bool ShowRolesTab => Roles != null;

        public bool ShowBackupTab => AccessControl.Instance.Can("backup.view");

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // SetProperty returns false for an unchanged value, so setting the same value
                // again neither saves nor starts a run.
                if (!SetProperty(ref _isEnabled, value)) return;
                var settings = SettingsService.Load();
                settings.Backup.Enabled = value;
                SettingsService.Save(settings, false);
                RefreshStatus();
                // Turning backup on starts a run right away without awaiting it. This run passes
                // false, unlike the true passed by the "download now" command.
                if (value) _ = _coordinator.RunAsync(false);
            }
        }

        public string Folder
        {
            get => _folder;
            private set => SetProperty(ref _folder, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public bool StatusIsError
        {
            get => _statusIsError;
            private set => SetProperty(ref _statusIsError, value);
        }

        public bool IsRunning => _coordinator.IsRunning;

        public string RunNowText => _coordinator.IsRunning
            ? "Скачивание…"
            : "Скачать сейчас";

        public string IntroText =>
            "Сервер сам делает копию базы каждую ночь. Если включить сохранение, программа будет скачивать новые копии " +
            $"на этот компьютер при запуске и каждые {LocalBackupCoordinator.Interval.TotalHours:0} ч, пока открыта. " +
            "Ничего больше настраивать не нужно.";

        public ICommand RunNowCommand { get; }
        public ICommand ChooseFolderCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand CloseCommand { get; }

        public event EventHandler? CloseRequested;

        public void Detach()
        {
            _coordinator.Finished -= OnFinished;
            _coordinator.RunningChanged -= OnRunningChanged;
        }

        // ---- действия ----

        private bool OnColumnVisibilityChanging(ColumnVisibilityItem item, bool value)
        {
            // Counts the items' current marks, and the item being changed still shows its old
            // mark. Example: with only one column checked, unchecking it sets the message and
            // returns false, and the box is redrawn as checked.
            if (!value && Columns.Count(c => c.IsVisible) <= 1)
            {
                ColumnsStatus = "Должна остаться хотя бы одна колонка";
                return false;
            }

            var settings = SettingsService.Load();
            var column = settings.OrdersTable.Columns.FirstOrDefault(c =>
                c.PropertyName == item.PropertyName);
            // A column that is missing from the saved settings is rejected without any message.
            if (column == null) return false;

            column.IsVisible = value;
            SettingsService.Save(settings, true);
            ColumnsStatus = "";
            return true;
        }

        private void ShowAllColumns()
        {
            var settings = SettingsService.Load();
            foreach (var column in settings.OrdersTable.Columns)
                column.IsVisible = true;
            SettingsService.Save(settings, true);
            // The items are updated silently because the settings were already saved in one go
            // above.
            foreach (var item in Columns)
                item.SetSilently(true);
            ColumnsStatus = "";
        }

        private async System.Threading.Tasks.Task RunNowAsync()
        {
            await _coordinator.RunAsync(true);
        }

        private void OnFinished(object? sender, LocalBackupResult result)
        {
            RefreshStatus();
        }

        private void OnRunningChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(RunNowText));
            // Makes WPF ask RunNowCommand again whether it can execute, so the button enables or
            // disables as the run starts or ends.
            CommandManager.InvalidateRequerySuggested();
            RefreshStatus();
        }

        private void ChooseFolder()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Папка для копий базы данных",
                InitialDirectory = Directory.Exists(Folder) ? Folder : LocalBackupService.DefaultFolder
            };
            // If the dialog is cancelled or returns an empty folder name, the settings stay
            // unchanged.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;

            var settings = SettingsService.Load();
            settings.Backup.Folder = dialog.FolderName;
            SettingsService.Save(settings, false);
            Folder = dialog.FolderName;
            RefreshStatus();
            // A new folder starts a download only while backup is turned on.
            if (IsEnabled) _ = _coordinator.RunAsync(false);
        }

        private void OpenFolder()
        {
            try
            {
                // Creates the folder first, so Explorer can open it even before the first copy
                // exists. Any failure here is shown as an error in the status line.
                Directory.CreateDirectory(Folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Folder}\"")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                StatusText = "Не удалось открыть папку: " + ex.Message;
                StatusIsError = true;
            }
        }

        private void RefreshStatus()
        {
            var settings = SettingsService.Load().Backup;
            // The order of checks sets priority: a run in progress beats a stored error, and a
            // stored error beats every other message.
            if (_coordinator.IsRunning)
            {
                StatusText = "Идёт скачивание…";
                StatusIsError = false;
                return;
            }

            if (!string.IsNullOrEmpty(settings.LastError))
            {
                // The time of the last check is converted to local time and written as
                // day.month.year hours:minutes. It is empty when no check time is stored.
                var checkedAt = settings.LastCheckUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "";
                StatusText = $"Не удалось сохранить копию ({checkedAt}): {settings.LastError}";
                StatusIsError = true;
                return;
            }

            StatusIsError = false;
            // Backup off with no past success shows "off". If backup is off but a copy once
            // succeeded, the code falls through and shows the last results.
            if (!_isEnabled && settings.LastSuccessUtc == null)
            {
                StatusText = "Автосохранение выключено.";
                return;
            }

            // Reached only when backup is on but no copy has succeeded yet.
            if (settings.LastSuccessUtc == null)
            {
                StatusText = "Ещё не проверялось — проверка начнётся сразу после включения.";
                return;
            }

            // Looks at the folder for the number of copies and the newest copy's time. When there
            // is no newest time, the dash is shown instead.
            var (count, newestUtc) = LocalBackupService.Inspect(Folder);
            var when = settings.LastSuccessUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            var newest = newestUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";
            StatusText = $"Последняя проверка: {when}. Копий в папке: {count}. Самая свежая: {newest}.";
        }
    }
}
