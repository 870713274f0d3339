// Stand-in for the SystemLink platform (message bus library); written from this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error kind: a name, a number, the HTTP status that goes with it and a message format.
    /// Two codes are equal when their names and numbers are.
    /// </summary>
    public sealed class ErrorCode : IEquatable<ErrorCode>
    {
        public static readonly ErrorCode Unknown = new ErrorCode("Skyline.Unknown", -251000, HttpStatusCode.InternalServerError, "An unknown error occurred.");

        public ErrorCode(string name, int code, HttpStatusCode httpStatusCode, string message)
        {
            Name = name;
            Code = code;
            HttpStatusCode = httpStatusCode;
            Message = message;
        }

        public string Name { get; set; }
        public int Code { get; set; }
        public HttpStatusCode HttpStatusCode { get; set; }
        public string Message { get; set; }

        public bool Equals(ErrorCode other) => other is not null && other.Name == Name && other.Code == Code;
        public override bool Equals(object obj) => Equals(obj as ErrorCode);
        public override int GetHashCode() => HashCode.Combine(Name, Code);
        public static bool operator ==(ErrorCode left, ErrorCode right) => left?.Equals(right) ?? right is null;
        public static bool operator !=(ErrorCode left, ErrorCode right) => !(left == right);
        public override string ToString() => Name;
    }

    /// <summary>
    /// An error: its code, the arguments of the code's message and inner errors.
    /// </summary>
    public class Error
    {
        public Error()
        {
        }

        public Error(ErrorCode code, params string[] args)
        {
            Code = code;
            Args = args?.ToList() ?? new List<string>();
        }

        public ErrorCode Code { get; set; }
        public List<string> Args { get; set; } = new List<string>();
        public List<Error> InnerErrors { get; set; }

        public string Message => Code == null ? string.Empty
            : string.Format(CultureInfo.InvariantCulture, Code.Message ?? string.Empty, Args.Cast<object>().ToArray());

        public override string ToString() => $"{Code?.Name} ({Code?.Code}): {Message}"
            + (Code?.Message?.Contains("{0}") == false && Args.Count > 0 ? " " + string.Join(", ", Args) : string.Empty);
    }

    /// <summary>
    /// A result or the error that stands in its place.
    /// </summary>
    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; }
        public Error Error { get; }
        public bool HasError => Error != null;
    }

    /// <summary>
    /// An exception that carries an <see cref="Error"/>.
    /// </summary>
    public class SkylineException : Exception
    {
        public SkylineException(Error error) : base(error?.ToString())
        {
            Error = error;
        }

        public SkylineException(Error error, Exception innerException) : base(error?.ToString(), innerException)
        {
            Error = error;
        }

        public Error Error { get; }
    }
}
