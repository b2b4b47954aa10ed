namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Makes <see cref="Result{T}"/> values.
    /// </summary>
    public static class Result
    {
        public static Result<T> Ok<T>(T value)
        {
            return new Result<T>(value, null, false);
        }

        public static Result<T> Error<T>(string message)
        {
            return new Result<T>(default(T), message, false);
        }

        public static Result<T> Canceled<T>()
        {
            return new Result<T>(default(T), null, true);
        }
    }

    /// <summary>
    /// The outcome of an operation: a value, an error message, or cancellation.
    /// </summary>
    public class Result<T>
    {
        internal Result(T value, string errorMessage, bool isCanceled)
        {
            Value = value;
            ErrorMessage = errorMessage;
            IsCanceled = isCanceled;
        }

        public T Value { get; }

        public string ErrorMessage { get; }

        public bool IsCanceled { get; }

        public bool IsSuccess => !IsCanceled && ErrorMessage == null;
    }
}
