using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>Errors returned by the format codecs.</summary>
public static class VectorErrors
{
    /// <summary>A format error whose <see cref="IError.Message"/> is <paramref name="message"/>.</summary>
    public static IError Format(string message) => new FormatError(message);

    private sealed record FormatError(string Message) : IError;
}
