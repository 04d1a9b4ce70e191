using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FurnitureCrm.Desktop.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value actually changed, so callers can start a reload or
        /// other side effects only on a real change. Equals handles nulls, and for reference types
        /// without an override it compares identity.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>Number of the latest load; an older one that answers later is dropped.</summary>
        private int _lastLoad;

        /// <summary>Starts a load: a view model whose loads can overlap fills itself from the latest only.</summary>
        protected int StartLoad() => ++_lastLoad;

        /// <summary>False once a later load has started.</summary>
        protected bool IsLatestLoad(int load) => load == _lastLoad;
    }
}
