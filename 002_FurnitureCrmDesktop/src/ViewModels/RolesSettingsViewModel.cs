using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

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
}
