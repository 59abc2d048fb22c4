namespace JallaBex.Device.IO.Pelnorex.DirectConnect {
    /// <summary>
    /// A configuration value the adapter refused, with the path of the item.
    /// </summary>
    public class ValidationError {
        public string Path { get; set; }
        public ValidationErrorType ValidationErrorType { get; set; }
    }

    public enum ValidationErrorType {
        MissingValue
    }
}
