using System.ComponentModel;

namespace DriveTime.Model
{
    /// <summary>One travel cost of the panel; NaN while its box is empty.</summary>
    public sealed class Zone : INotifyPropertyChanged, IDataErrorInfo
    {
        private double _cost = double.NaN;

        public event PropertyChangedEventHandler PropertyChanged;

        public double Cost
        {
            get => _cost;
            set
            {
                if (!_cost.Equals(value))
                {
                    _cost = value;
                    OnPropertyChanged(nameof(Cost));
                    Validator.Validated();
                }
            }
        }

        /// <summary>The panel's message about this cost; empty when it is valid.</summary>
        public string Error => Validator.Validate(nameof(Cost), Cost);

        public bool HasValidationError => !string.IsNullOrEmpty(Error);

        public string this[string columnName] => columnName == nameof(Cost) ? Error : string.Empty;

        // Public, so that the panel can make views read the cost again when its unit changes.
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
