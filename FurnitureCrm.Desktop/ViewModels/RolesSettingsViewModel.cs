using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FurnitureCrm.Desktop.ViewModels
{
    /// <summary>Одно право с галочкой — строка матрицы прав.</summary>
    public class PermissionItem : ViewModelBase
    {
        private readonly RolesSettingsViewModel _owner;
        private bool _isChecked;

        public PermissionItem(RolesSettingsViewModel owner, PermissionInfo info)
        {
            _owner = owner;
            Info = info;
        }

        public PermissionInfo Info { get; }
        public string Key => Info.Key;
        public string Label => Info.Label;
        public string Hint => Info.Hint ?? "";
        public bool HasHint => !string.IsNullOrEmpty(Info.Hint);

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The owner is notified only on a real change, which prevents feedback loops when
                // the owner sets the same value.
                if (!SetProperty(ref _isChecked, value)) return;
                _owner.OnPermissionToggled(this);
            }
        }

        /// <summary>Тихое обновление (не дёргает хозяина) — для массовой выборки и сброса.</summary>
        public void SetSilently(bool value)
        {
            // Bulk updates use this to skip OnPermissionToggled per item while still refreshing
            // the checkbox binding.
            if (_isChecked == value) return;
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    /// <summary>Группа прав для мастер-детальной матрицы.</summary>
    public class PermissionGroup
    {
        public string Title { get; set; } = "";
        public ObservableCollection<PermissionItem> Items { get; } = new();
    }

    /// <summary>
    /// Раздел «Доступ к разделам» в окне «Настройки» — список ролей слева, отметки
    /// прав справа.
    /// </summary>
    public class RolesSettingsViewModel : ViewModelBase
    {
        private readonly ApiService _api;
        private RoleInfo? _selected;
        private bool _isWorker;
        private string _status = "";
        private bool _statusIsError;
        private bool _isBusy;
        // Пока загружаем значения карточки — IsChecked-handler не должен трогать
        // зависимые флажки (иначе загрузка роли меняла бы её картинку и зря помечала
        // «Сохранить»).
        private bool _suppress;
        private List<PermissionInfo> _catalog = new();

        public ObservableCollection<RoleInfo> Roles { get; } = new();
        public ObservableCollection<PermissionGroup> Groups { get; } = new();

        private string _name = "";
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        private string _description = "";
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>Отметка «рабочий» у роли. Меняется только у несистемных ролей.</summary>
        public bool IsWorker
        {
            get => _isWorker;
            set => SetProperty(ref _isWorker, value);
        }

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public bool StatusIsError
        {
            get => _statusIsError;
            private set => SetProperty(ref _statusIsError, value);
        }

        public ICommand AddCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand DeleteCommand { get; }

        public RolesSettingsViewModel(ApiService api)
        {
            _api = api;
            AddCommand = new RelayCommand(async _ => await AddAsync(), _ => !_isBusy);
            SaveCommand = new RelayCommand(async _ => await SaveAsync(),
                _ => Selected != null && !_isBusy);
            DeleteCommand = new RelayCommand(async _ => await DeleteAsync(),
                _ => Selected is { IsSystem: false } && !_isBusy);
            // Fire-and-forget: LoadAsync catches its own exceptions and shows them in Status, so
            // the discarded task does not fault unobserved.
            _ = LoadAsync();
        }

        public RoleInfo? Selected
        {
            get => _selected;
            set
            {
                if (!SetProperty(ref _selected, value)) return;
                LoadSelected();
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(CanEditPermissions));
                OnPropertyChanged(nameof(CanEditWorker));
                OnPropertyChanged(nameof(IsAdminRole));
                OnPropertyChanged(nameof(EmployeesText));
            }
        }

        public bool HasSelection => Selected != null;

        /// <summary>Встроенная «Админ» — всегда полный комплект прав, список прав для
        /// неё не отправляется.</summary>
        public bool IsAdminRole => Selected?.Code == "admin";

        public bool CanEditPermissions => Selected != null && !IsAdminRole;

        /// <summary>Делать «рабочим станком» можно только ручным ролям.</summary>
        public bool CanEditWorker => Selected is { IsSystem: false };

        public string EmployeesText => Selected != null
            ? $"Сотрудников с этой ролью: {Selected.Employees}"
            : "";

        // ---- загрузка ----

        private async System.Threading.Tasks.Task LoadAsync(string? select = null)
        {
            try
            {
                // The catalog is fetched once and reused on later reloads; only a failed or empty
                // fetch makes the next load ask the server again.
                if (_catalog.Count == 0) _catalog = await _api.GetPermissionCatalogAsync();

                // The groups are rebuilt before the roles, so that setting Selected below fills
                // fresh PermissionItem objects through LoadSelected.
                Groups.Clear();
                foreach (var g in _catalog.GroupBy(p => p.Group))
                {
                    var group = new PermissionGroup { Title = g.Key };
                    foreach (var info in g) group.Items.Add(new PermissionItem(this, info));
                    Groups.Add(group);
                }

                var roles = await _api.GetRolesAsync();
                Roles.Clear();
                foreach (var r in roles) Roles.Add(r);

                // Selection falls back in order: the requested code, then "manager", then the
                // first role. With no roles at all, Selected becomes null and the card is cleared.
                var toSelect = Roles.FirstOrDefault(r => r.Code == select)
                               ?? Roles.FirstOrDefault(r => r.Code == "manager")
                               ?? Roles.FirstOrDefault();
                Selected = toSelect;
                SetStatus("", false);
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось загрузить роли: " + ex.Message, true);
            }
        }

        private void LoadSelected()
        {
            // _suppress is raised for the whole load, and the finally block always lowers it
            // again, even if loading the card throws.
            _suppress = true;
            try
            {
                var role = Selected;
                Name = role?.Name ?? "";
                Description = role?.Description ?? "";
                IsWorker = role?.IsWorker ?? false;

                // Rights the role has but the catalog lacks are ignored here; the card shows only
                // catalog rights, and saving sends only those.
                var owned = new HashSet<string>(role?.Permissions ?? new List<string>());
                foreach (var item in Groups.SelectMany(g => g.Items))
                    item.SetSilently(owned.Contains(item.Key));
            }
            finally
            {
                _suppress = false;
            }
        }

        // ---- флажки с зависимостями ----

        private IEnumerable<PermissionItem> AllItems => Groups.SelectMany(g => g.Items);

        /// <summary>Включили право — вместе с ним все те, без которых оно не работает.
        /// Выключили — вместе с ним уходят зависящие от него.</summary>
        public void OnPermissionToggled(PermissionItem item)
        {
            // Guard shared with LoadSelected: while a role is being loaded, or while this method
            // is already cascading, the SetSilently calls must not start another cascade.
            if (_suppress) return;
            _suppress = true;
            try
            {
                if (item.IsChecked)
                {
                    var needs = item.Info.Requires;
                    // Checking walks the Requires chain upward, ticking each right this one needs.
                    // The walk stops at an empty Requires or at a key absent from the catalog. A
                    // Requires chain that loops back on itself would never end here, because
                    // parents are ticked whether or not they were already checked.
                    while (!string.IsNullOrEmpty(needs))
                    {
                        var parent = AllItems.FirstOrDefault(i => i.Key == needs);
                        if (parent == null) break;
                        parent.SetSilently(true);
                        needs = parent.Info.Requires;
                    }
                }
                else
                {
                    var queue = new Queue<string>();
                    queue.Enqueue(item.Key);
                    while (queue.Count > 0)
                    {
                        var key = queue.Dequeue();
                        foreach (var dependent in AllItems.Where(i =>
                                     i.Info.Requires == key && i.IsChecked))
                        {
                            dependent.SetSilently(false);
                            queue.Enqueue(dependent.Key);
                        }
                    }
                }
            }
            finally
            {
                _suppress = false;
            }
        }

        // ---- команды ----

        private async System.Threading.Tasks.Task AddAsync()
        {
            SetBusy(true);
            try
            {
                const string baseName = "Новая роль";
                var name = baseName;
                // Picks the first free name case-insensitively: with "Новая роль" and "Новая роль
                // 2" taken, the result is "Новая роль 3".
                for (var n = 2; Roles.Any(r => string.Equals(r.Name, name,
                                                System.StringComparison.CurrentCultureIgnoreCase)); n++)
                    name = $"{baseName} {n}";

                // A new role starts non-worker with no rights. When the server returns no role,
                // the reload falls back to the default selection.
                var created = await _api.CreateRoleAsync(name, null, false, Array.Empty<string>());
                await LoadAsync(created?.Code);
                SetStatus("Роль создана: назовите её, отметьте права и нажмите «Сохранить».", false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            var role = Selected;
            if (role == null) return;
            if (string.IsNullOrWhiteSpace(Name))
            {
                SetStatus("У роли должно быть название.", true);
                return;
            }

            SetBusy(true);
            try
            {
                // Collected before the reload below, because LoadAsync rebuilds the items and they
                // would then show the server copy instead of the edits.
                var keys = AllItems.Where(i => i.IsChecked).Select(i => i.Key).ToList();
                // для «Админа» права не отправляем вовсе: у неё и так полный комплект
                await _api.UpdateRoleAsync(role.Code, Name.Trim(), Description,
                    role.IsSystem ? null : IsWorker,
                    role.Code == "admin" ? null : keys);
                await LoadAsync(role.Code);
                // Runs after the reload, so the current user's access is refreshed from the rights
                // just written.
                await RefreshAccessAsync();
                SetStatus("Сохранено. Права применяются сразу; открытые окна у сотрудников " +
                          "обновятся при следующем входе.", false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async System.Threading.Tasks.Task DeleteAsync()
        {
            var role = Selected;
            // System roles cannot be deleted; the command's CanExecute checks this too, and the
            // check is repeated here in case the method is reached another way.
            if (role == null || role.IsSystem) return;
            // This uses the employee count loaded with the list, so a role assigned since then is
            // caught only by the server.
            if (role.Employees > 0)
            {
                SetStatus($"Роль назначена сотрудникам ({role.Employees}) — " +
                          "сначала переведите их на другую роль.", true);
                return;
            }

            var answer = MessageBox.Show($"Удалить роль «{role.Name}»?", "Удаление роли",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            SetBusy(true);
            try
            {
                await _api.DeleteRoleAsync(role.Code);
                // No code is passed, so after the deletion the selection falls back to "manager"
                // or the first role.
                await LoadAsync();
                await RefreshAccessAsync();
                SetStatus("Роль удалена.", false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>Применяем изменённые права к текущему пользователю без перезапуска.</summary>
        private async System.Threading.Tasks.Task RefreshAccessAsync()
        {
            try
            {
                var roles = await _api.GetRolesAsync();
                var role = AccessControl.Instance.CurrentRole;
                var mine = await _api.GetMyPermissionsAsync();
                AccessControl.Instance.ApplyRoles(roles, role, mine?.Permissions ?? new List<string>());
            }
            catch
            {
                // важнее, что сервер уже записал права
            }
        }

        private void SetStatus(string text, bool isError)
        {
            Status = text;
            StatusIsError = isError;
        }

        /// <summary>
        /// CanExecute reads _isBusy directly, so WPF has to be told to re-query the commands.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            CommandManager.InvalidateRequerySuggested();
        }
    }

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
                // The handler decides whether the change is kept; on refusal, raising
                // PropertyChanged without changing the field makes the bound checkbox snap back.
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
            RunNowCommand = new RelayCommand(async _ => await RunNowAsync(),
                _ => !_coordinator.IsRunning);
            ChooseFolderCommand = new RelayCommand(_ => ChooseFolder());
            OpenFolderCommand = new RelayCommand(_ => OpenFolder());
            CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

            _coordinator.Finished += OnFinished;
            _coordinator.RunningChanged += OnRunningChanged;
            RefreshStatus();
        }

        public CompanySettingsViewModel? Company { get; set; }
        public DepartmentsSettingsViewModel? Departments { get; set; }
        public RolesSettingsViewModel? Roles { get; set; }

        public bool ShowRolesTab => Roles != null;

        public bool ShowBackupTab => AccessControl.Instance.Can("backup.view");

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (!SetProperty(ref _isEnabled, value)) return;
                var settings = SettingsService.Load();
                settings.Backup.Enabled = value;
                SettingsService.Save(settings, false);
                RefreshStatus();
                // Turning backups on starts a download at once; turning them off does not stop one
                // that is already running.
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

        /// <summary>
        /// The coordinator outlives this window; without unsubscribing, its events would keep this
        /// view model alive and keep updating it.
        /// </summary>
        public void Detach()
        {
            _coordinator.Finished -= OnFinished;
            _coordinator.RunningChanged -= OnRunningChanged;
        }

        // ---- действия ----

        private bool OnColumnVisibilityChanging(ColumnVisibilityItem item, bool value)
        {
            // Hiding the last visible column is refused, so the orders table always keeps at least
            // one column.
            if (!value && Columns.Count(column => column.IsVisible) <= 1)
            {
                ColumnsStatus = "Должна остаться хотя бы одна колонка";
                return false;
            }

            var settings = SettingsService.Load();
            var column = settings.OrdersTable.Columns.FirstOrDefault(column =>
                column.PropertyName == item.PropertyName);
            // A column missing from the saved settings is refused, so the checkbox snaps back
            // rather than showing a state that is not stored.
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
            // The saved settings were already changed above, so the items are updated silently to
            // avoid saving each one again through the handler.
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
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;

            var settings = SettingsService.Load();
            settings.Backup.Folder = dialog.FolderName;
            SettingsService.Save(settings, false);
            Folder = dialog.FolderName;
            RefreshStatus();
            // After the folder changes, a run fills the new folder right away when saving is on.
            if (IsEnabled) _ = _coordinator.RunAsync(false);
        }

        private void OpenFolder()
        {
            try
            {
                // Creating the folder first lets Explorer open it even before any copy has been
                // saved.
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
            if (_coordinator.IsRunning)
            {
                StatusText = "Идёт скачивание…";
                StatusIsError = false;
                return;
            }

            // A recorded error outranks everything else except a download in progress, even when
            // saving is turned off.
            if (!string.IsNullOrEmpty(settings.LastError))
            {
                var checkedAt = settings.LastCheckUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "";
                StatusText = $"Не удалось сохранить копию ({checkedAt}): {settings.LastError}";
                StatusIsError = true;
                return;
            }

            StatusIsError = false;
            // Off and never succeeded shows only "off". Once a copy has been made, the folder
            // summary is shown even when saving is off.
            if (!_isEnabled && settings.LastSuccessUtc == null)
            {
                StatusText = "Автосохранение выключено.";
                return;
            }

            if (settings.LastSuccessUtc == null)
            {
                StatusText = "Ещё не проверялось — проверка начнётся сразу после включения.";
                return;
            }

            var (count, newestUtc) = LocalBackupService.Inspect(Folder);
            var when = settings.LastSuccessUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            var newest = newestUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";
            StatusText = $"Последняя проверка: {when}. Копий в папке: {count}. Самая свежая: {newest}.";
        }
    }

    /// <summary>
    /// Строка инвентаризации: что по учёту, что посчитали, насколько сошлось — состояние,
    /// разница в штуках и в рублях, пометка «устарело».
    /// </summary>
    public class InventoryLineRow : ViewModelBase
    {
        private readonly Func<InventoryLineRow, string, System.Threading.Tasks.Task> _onCountEdited;
        private FurnitureCrm.Core.Models.StockInventoryLine _line;
        private string _countedText;
        private bool _canEdit;

        /// <param name="canEdit">Можно ли вводить подсчёт: нет права на ревизию и у уже закрытой
        /// ревизии — только посмотреть, что посчитано.</param>
        public InventoryLineRow(FurnitureCrm.Core.Models.StockInventoryLine line, bool canEdit,
            Func<InventoryLineRow, string, System.Threading.Tasks.Task> onCountEdited)
        {
            _line = line;
            _canEdit = canEdit;
            _countedText = FormatCounted(line);
            _onCountEdited = onCountEdited;
        }

        public FurnitureCrm.Core.Models.StockInventoryLine Line => _line;

        public int LineId => _line.Id;
        public string ItemName => _line.ItemName;
        public string Unit => _line.Unit;

        public string ExpectedText => $"{_line.ExpectedQuantity:0.##}";

        public string LotText
        {
            get
            {
                var parts = new List<string> { $"#{_line.LotId}" };
                if (!string.IsNullOrWhiteSpace(_line.Supplier)) parts.Add(_line.Supplier);
                if (_line.LengthMm != null || _line.WidthMm != null || _line.ThicknessMm != null)
                    parts.Add($"{_line.LengthMm?.ToString() ?? "?"}×{_line.WidthMm?.ToString() ?? "?"}×{_line.ThicknessMm?.ToString() ?? "?"} мм");
                if (!string.IsNullOrWhiteSpace(_line.ReceivedAt)) parts.Add(_line.ReceivedAt);
                return string.Join(" · ", parts);
            }
        }

        public string DifferenceText
        {
            get
            {
                if (_line.Difference == null) return "";
                if (_line.Difference.Value == 0) return "совпало";
                // The custom format always shows a sign: a difference of 3.5 gives "+3.5", and -2
                // gives "-2".
                return $"{_line.Difference.Value:+0.##;-0.##} {_line.Unit}";
            }
        }

        /// <summary>
        /// Both null and zero show nothing, so a matched line leaves the money column empty.
        /// </summary>
        public string DifferenceValueText =>
            _line.DifferenceValue is null or 0 ? "" : $"{_line.DifferenceValue.Value:+0.##;-0.##} ₽";

        /// <summary>0 — не посчитано, 1 — совпало, 2 — излишек, 3 — недостача, 4 — остаток
        /// изменился после подсчёта (пересчитать).</summary>
        public int State
        {
            get
            {
                // A stale line reports 4 even when a count exists, so a recount is asked for
                // whatever the difference.
                if (_line.IsStale) return 4;
                if (_line.Difference == null) return 0;
                if (_line.Difference.Value == 0) return 1;
                return _line.Difference.Value > 0 ? 2 : 3;
            }
        }

        public string StaleText => _line.IsStale
            ? $"Остаток изменился после подсчёта (сейчас по учёту {_line.CurrentBalance:0.##}) — пересчитайте"
            : "";

        public bool CanEdit
        {
            get => _canEdit;
            set => SetProperty(ref _canEdit, value);
        }

        public string CountedText
        {
            get => _countedText;
            set
            {
                if (_countedText == value) return;
                // The previous text is passed to the handler so that, if the write fails, it can
                // restore it through RevertCountedText without sending another edit.
                var previous = _countedText;
                _countedText = value;
                OnPropertyChanged(nameof(CountedText));
                _onCountEdited(this, previous);
            }
        }

        public void Refresh(FurnitureCrm.Core.Models.StockInventoryLine line)
        {
            _line = line;
            _countedText = FormatCounted(line);
            // An empty name raises PropertyChanged for every property, since the new line can
            // change all the derived texts at once.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>Откат подсчёта после неудачной записи — без повторной отправки на сервер.</summary>
        public void RevertCountedText(string text)
        {
            _countedText = text;
            OnPropertyChanged(nameof(CountedText));
        }

        private static string FormatCounted(FurnitureCrm.Core.Models.StockInventoryLine line)
            => line.CountedQuantity == null ? "" : line.CountedQuantity.Value.ToString("0.####");
    }
}
