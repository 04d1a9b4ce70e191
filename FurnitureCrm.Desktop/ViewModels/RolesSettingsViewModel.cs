/*
 * Backs the role-access settings editor: a role list beside a permission matrix built from a
 * server catalog. The catalog is grouped by each permission's Group into PermissionGroup rows of
 * PermissionItem checkboxes. Selecting a role copies its name, description, worker flag and
 * permissions into the editor with dependency handling switched off. A user click on a checkbox
 * then calls OnPermissionToggled, which checks the permissions it requires or unchecks those that
 * require it. Add, Save and Delete call the API and reload the list with a chosen role
 * re-selected; Save and Delete also re-apply the current user's access through AccessControl.
 */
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
        /// <summary>
        /// Back-reference so that a user click can start the dependency cascade in the owning view
        /// model.
        /// </summary>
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
                // Only a real change reaches the owner, so setting the same value again does not
                // cascade.
                if (!SetProperty(ref _isChecked, value)) return;
                _owner.OnPermissionToggled(this);
            }
        }

        /// <summary>Тихое обновление (не дёргает хозяина) — для массовой выборки и сброса.</summary>
        public void SetSilently(bool value)
        {
            // Raises PropertyChanged for the UI but skips OnPermissionToggled. This lets the owner
            // set many boxes without each one starting its own cascade.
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
        /// <summary>
        /// Fetched once and reused on every reload; Groups and its PermissionItem objects are
        /// rebuilt from it each time.
        /// </summary>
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
            // All three commands are disabled while _isBusy is set, and SetBusy asks WPF to
            // re-check them. Delete is also disabled for system roles and Save when nothing is
            // selected.
            AddCommand = new RelayCommand(async _ => await AddAsync(), _ => !_isBusy);
            SaveCommand = new RelayCommand(async _ => await SaveAsync(),
                _ => Selected != null && !_isBusy);
            DeleteCommand = new RelayCommand(async _ => await DeleteAsync(),
                _ => Selected is { IsSystem: false } && !_isBusy);
            _ = LoadAsync();
        }

        public RoleInfo? Selected
        {
            get => _selected;
            set
            {
                // LoadSelected runs before the notifications, so the editor fields and checks
                // already belong to the new role when the computed properties are re-read.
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

        /// <summary>
        /// Admin's boxes are read-only, which matches SaveAsync sending no key list for that role.
        /// </summary>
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
                // An empty catalog is requested again on the next load.
                if (_catalog.Count == 0) _catalog = await _api.GetPermissionCatalogAsync();

                // The items are recreated, so every box starts unchecked until Selected is
                // assigned below and LoadSelected fills them in.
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

                // Selection order is the requested code, then "manager", then the first role. With
                // no roles, Selected becomes null and LoadSelected clears the editor.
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
            // The flag is reset in finally, so a failure while filling the fields does not leave
            // dependency handling switched off.
            _suppress = true;
            try
            {
                var role = Selected;
                Name = role?.Name ?? "";
                Description = role?.Description ?? "";
                IsWorker = role?.IsWorker ?? false;

                // A role with no permission list checks nothing; the HashSet gives quick lookups
                // while the whole matrix is walked.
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
            // Re-entry is blocked while a cascade or LoadSelected is running.
            if (_suppress) return;
            _suppress = true;
            try
            {
                if (item.IsChecked)
                {
                    // Requires names at most one parent key, so checking walks a chain upward. If
                    // C requires B and B requires A, checking C also checks B and A. The walk
                    // stops at an empty Requires or at a key not in the matrix.
                    var needs = item.Info.Requires;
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
                    // Unchecking spreads downward breadth-first: every checked item whose Requires
                    // equals a dequeued key is unchecked and queued in turn, so unchecking A
                    // clears B and then C. Only checked items qualify, and each is unchecked when
                    // queued, so none is visited twice.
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
                // Picks the first free name, compared case-insensitively against the loaded roles:
                // "Новая роль", then "Новая роль 2", "Новая роль 3" and so on.
                for (var n = 2; Roles.Any(r => string.Equals(r.Name, name,
                                                System.StringComparison.CurrentCultureIgnoreCase)); n++)
                    name = $"{baseName} {n}";

                // The role is created with no permissions and not marked as worker; the user then
                // edits it and saves.
                var created = await _api.CreateRoleAsync(name, null, false, Array.Empty<string>());
                // Reloads and selects the new role by its code. A null reply falls back to
                // "manager" or the first role.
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
            // Blank or whitespace-only names are refused before any request; the name is trimmed
            // when sent.
            if (string.IsNullOrWhiteSpace(Name))
            {
                SetStatus("У роли должно быть название.", true);
                return;
            }

            SetBusy(true);
            try
            {
                // Keys are collected from every group, not only the visible one. System roles send
                // null instead of a worker flag, matching CanEditWorker.
                var keys = AllItems.Where(i => i.IsChecked).Select(i => i.Key).ToList();
                // для «Админа» права не отправляем вовсе: у неё и так полный комплект
                await _api.UpdateRoleAsync(role.Code, Name.Trim(), Description,
                    role.IsSystem ? null : IsWorker,
                    role.Code == "admin" ? null : keys);
                // The reload re-selects the same role, so the editor shows what the server
                // returned.
                await LoadAsync(role.Code);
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
            // System roles are refused without a message, since DeleteCommand is already disabled
            // for them.
            if (role == null || role.IsSystem) return;
            // Uses the employee count loaded with the role list and checks it before asking for
            // confirmation.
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
                // No code is passed, so selection falls back to "manager" or the first role.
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
                // Keeps the user's current role and applies the freshly loaded roles and own
                // permission list; a null reply is treated as no permissions.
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

        private void SetBusy(bool busy)
        {
            // InvalidateRequerySuggested makes WPF call each command's CanExecute again, so the
            // buttons reflect the new busy state immediately.
            _isBusy = busy;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
