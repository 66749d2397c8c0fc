using System;

namespace DriveTime
{
    /// <summary>
    /// Hands the panel's validation to the values that it shows: a zone asks here for the message
    /// about its cost, and reports here when its cost has changed.
    /// </summary>
    public static class Validator
    {
        private static Func<string, object, string> _validate;
        private static Action _validated;

        public static void Init(Func<string, object, string> validate, Action validated)
        {
            _validate = validate;
            _validated = validated;
        }

        /// <summary>The error message for a property's value; empty when there is none.</summary>
        public static string Validate(string propertyName, object value) => _validate?.Invoke(propertyName, value) ?? string.Empty;

        public static void Validated() => _validated?.Invoke();
    }
}
