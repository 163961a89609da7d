using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format.Tests;

internal static class Failures
{
    /// <summary>Asserts that <paramref name="result"/> failed and gives back its error's message.</summary>
    public static string Message<T>(Result<T> result)
    {
        Assert.False(result.IsSuccess(out _, out IError? error));
        // IsSuccess marks error NotNullWhen(false), so after a failed result it is non-null here.
        return error.Message;
    }

    /// <summary>Asserts that <paramref name="result"/> succeeded and gives back its value.</summary>
    public static T Value<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess(out T value, out IError? error), error?.Message);
        return value;
    }
}
