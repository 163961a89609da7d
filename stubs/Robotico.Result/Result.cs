// Stand-in for the Robotico.Result package, which no registry here serves.
// It holds only the members that BelvoNia.Format calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result
{
    /// <summary>The outcome of an operation that gives back no value: success, or an error.</summary>
    public sealed class Result
    {
        private readonly IError? _error;

        private Result(IError? error) => _error = error;

        public static Result Success() => new(null);

        public static Result Error(IError error) => new(error);

        public static Result<T> Success<T>(T value) => new(value, null);

        public static Result<T> Error<T>(IError error) => new(default, error);

        public bool IsError([NotNullWhen(true)] out IError? error)
        {
            error = _error;
            return error is not null;
        }
    }

    /// <summary>The outcome of an operation that gives back a value of type <typeparamref name="T"/>, or an error.</summary>
    public sealed class Result<T>
    {
        private readonly T? _value;
        private readonly IError? _error;

        internal Result(T? value, IError? error)
        {
            _value = value;
            _error = error;
        }

        public bool IsSuccess(out T value, [NotNullWhen(false)] out IError? error)
        {
            value = _value!;
            error = _error;
            return error is null;
        }
    }
}

namespace Robotico.Result.Errors
{
    /// <summary>An error carried by a failed <see cref="Result"/>.</summary>
    public interface IError
    {
        string Message { get; }
    }
}
