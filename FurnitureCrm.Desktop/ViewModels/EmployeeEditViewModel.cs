/*
 * Backs the employee editor dialog for both creating and editing. A null existing employee means
 * create mode; otherwise the constructor copies that employee's fields in. The view binds the
 * editable properties. SaveCommand validates them, builds either an EmployeeUpdate or an
 * EmployeeCreate, sends it through ApiService and raises Saved with the employee the service
 * returned. CancelCommand only raises Cancelled, and this class leaves closing the dialog to the
 * handlers of those two events.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels
{
    public class EmployeeEditViewModel : ViewModelBase
    {
        private readonly ApiService _apiService;
        /// <summary>
        /// Null in create mode. IsEditMode, Title and the choice of request in SaveAsync all depend
        /// on this one field.
        /// </summary>
        private readonly EmployeeOut? _existing;

        /// <summary>
        /// Carries the employee object returned by the service, not a copy built from the local
        /// field values.
        /// </summary>
        public event EventHandler<EmployeeOut>? Saved;
        public event EventHandler? Cancelled;

        private string _name = "";
        /// <summary>
        /// Starting department for a new employee; edit mode overwrites it with the stored
        /// department.
        /// </summary>
        private string _department = DepartmentCatalog.Management;
        private string? _phone;
        private string _username = "";
        private string _password = "";
        /// <summary>
        /// Starting role code for a new employee; edit mode replaces it with the stored role.
        /// </summary>
        private string _role = "master";
        private bool _isActive = true;
        private string _errorMessage = "";
        private bool _isSaving;

        // Варианты отделов для редактора — цеха и администрация.
        public string[] DepartmentOptions { get; private set; } = Array.Empty<string>();
        // Варианты ролей
        public string[] RoleOptions { get; } = AccessControl.Instance.RoleCodes();

        public EmployeeEditViewModel(ApiService apiService, EmployeeOut? existing)
        {
            _apiService = apiService;
            _existing = existing;

            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
            CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));
            // Passes the edited employee's department (null when creating) to WorkshopCodes and
            // always appends Management as the last option.
            DepartmentOptions = DepartmentCatalog.Instance.WorkshopCodes(existing?.Department)
                .Concat(new[] { DepartmentCatalog.Management }).ToArray();

            if (existing != null)
            {
                // EDIT MODE — заполняем поля существующего сотрудника
                Name = existing.Name;
                Department = existing.Department;
                Phone = existing.Phone;
                Username = existing.Username;
                Role = existing.Role;
                // Password is not copied and stays empty, which SaveAsync turns into a null
                // Password in the update request.
                IsActive = existing.IsActive;
            }
        }

        public bool IsEditMode => _existing != null;
        /// <summary>
        /// Uses the name stored when the editor opened, so the header does not change while Name is
        /// being edited.
        /// </summary>
        public string Title => IsEditMode ? $"Сотрудник: {_existing!.Name}" : "Новый сотрудник";

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Department
        {
            get => _department;
            set => SetProperty(ref _department, value);
        }

        public string? Phone
        {
            get => _phone;
            set => SetProperty(ref _phone, value);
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

        public string Role
        {
            get => _role;
            set => SetProperty(ref _role, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Validation failures return with only ErrorMessage set, so no request is sent and
        /// IsSaving never turns on. The name and login are checked first, then a password for new
        /// employees only.
        /// </summary>
        private async Task SaveAsync()
        {
            // Cleared first so that a successful save leaves no message from an earlier attempt.
            ErrorMessage = "";

            // Валидация
            if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Username))
            {
                ErrorMessage = "Укажите имя и логин";
                return;
            }

            // Editing allows a blank password; only creation requires one.
            if (!IsEditMode && string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Укажите пароль для нового сотрудника";
                return;
            }

            try
            {
                // Set inside the try so that the finally always clears it, including when the
                // service throws. While it is true, SaveCommand's can-execute check returns false.
                IsSaving = true;

                // Both branches trim Name and Username but send Password as typed. In edit mode a
                // whitespace-only password counts as blank and is sent as null.
                if (IsEditMode)
                {
                    // EDIT MODE — оставляем пароль пустым если не меняется
                    var updateData = new EmployeeUpdate
                    {
                        Name = Name.Trim(),
                        Department = Department,
                        Phone = Phone,
                        Username = Username.Trim(),
                        Role = Role,
                        IsActive = IsActive,
                        Password = string.IsNullOrWhiteSpace(Password)
                            ? null
                            : Password
                    };

                    // When the service returns null, no event is raised and ErrorMessage stays
                    // empty, so the editor just stays as it is.
                    var updated = await _apiService.UpdateEmployeeAsync(_existing!.Id, updateData);
                    if (updated != null)
                        Saved?.Invoke(this, updated);
                }
                else
                {
                    // CREATE MODE — новый сотрудник
                    var createData = new EmployeeCreate
                    {
                        Name = Name.Trim(),
                        Department = Department,
                        Phone = Phone,
                        Username = Username.Trim(),
                        Password = Password,
                        Role = Role
                    };

                    // The create request has no IsActive field, so IsActive is only sent when
                    // editing.
                    var created = await _apiService.CreateEmployeeAsync(createData);
                    if (created != null)
                        Saved?.Invoke(this, created);
                }
            }
            catch (Exception ex)
            {
                // The failure is shown inline in the editor rather than in a dialog, and the
                // entered values are kept for another try.
                ErrorMessage = $"Ошибка сохранения: {ex.Message}";
            }
            finally
            {
                IsSaving = false;
            }
        }
    }
}
