/*
 * Pairs the field list it is given with the one entry picked from it, and raises PropertyChanged
 * when the pick changes so that a bound list follows.
 */
using System.ComponentModel;

namespace DriveTime.Model
{
    /// <summary>One of the optional fields that are copied from the input table to the regions.</summary>
    public sealed class OptionalField : INotifyPropertyChanged
    {
        private FieldItem _selectedField;

        public OptionalField(FieldsCollection fieldNames)
        {
            FieldNames = fieldNames;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FieldsCollection FieldNames { get; }

        public FieldItem SelectedField
        {
            get => _selectedField;
            set
            {
                // FieldItem has no equality of its own, so entries are compared by reference;
                // re-setting the same entry or null raises nothing.
                if (!ReferenceEquals(_selectedField, value))
                {
                    _selectedField = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedField)));
                }
            }
        }
    }
}
