using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DriveTime.Properties;
using MapInfo.Types.Data;

namespace DriveTime.Model
{
    /// <summary>An entry of a field list, which the panel's rules can disable.</summary>
    public sealed class FieldItem : INotifyPropertyChanged
    {
        private bool _isEnabled;

        public FieldItem(string name, bool isEnabled)
        {
            Name = name;
            _isEnabled = isEnabled;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }
        }

        public override string ToString() => Name;
    }

    /// <summary>The fields of the input table to pick from, after an entry that means no field.</summary>
    public sealed class FieldsCollection : ObservableCollection<FieldItem>
    {
        private readonly IColumn[] _columns;
        private bool _isEnabled;

        public FieldsCollection(IColumn[] columns, bool enabled)
        {
            _columns = columns ?? new IColumn[0];
            _isEnabled = enabled;
            Add(new FieldItem(Resources.EmptyField_Text, enabled));
            foreach (var column in _columns)
            {
                Add(new FieldItem(column.Name, enabled));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }
        }

        /// <summary>True when the columns have the names, types and widths that this list was made from.</summary>
        public bool IsSame(IColumn[] columns)
        {
            columns = columns ?? new IColumn[0];
            return columns.Length == _columns.Length &&
                   columns.Zip(_columns, (a, b) => a.Name == b.Name && a.Type == b.Type && a.Width == b.Width).All(same => same);
        }

        /// <summary>Sets the list and every entry in it, so that entries disabled one by one come back.</summary>
        public void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            foreach (var item in this)
            {
                item.IsEnabled = enabled;
            }
        }

        public void ChangeFieldState(string name, bool enabled)
        {
            foreach (var item in this.Where(i => i.Name == name))
            {
                item.IsEnabled = enabled;
            }
        }
    }
}
