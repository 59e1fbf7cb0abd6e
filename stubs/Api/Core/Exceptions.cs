// Stand-in for the maker's API exceptions (Jalvavik.Api.Core.Exceptions). A token protected
// controller answers an ApiException with its error code's HTTP status.
using Jalvavik.Api.Core.Enums;

namespace Jalvavik.Api.Core.Exceptions;

public abstract class ApiException : Exception
{
    protected ApiException(ResponseErrorCode errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public ResponseErrorCode ErrorCode { get; }
}

/// <summary>Answered with 400.</summary>
public class ApiBadRequestException : ApiException
{
    public ApiBadRequestException(string message) : base(ResponseErrorCode.ValidationError, message)
    {
    }
}

/// <summary>Answered with 404.</summary>
public class ApiNotFoundException : ApiException
{
    public ApiNotFoundException(string message) : base(ResponseErrorCode.NotFound, message)
    {
    }
}

/// <summary>A configuration fault that stops the host at startup.</summary>
public class ApiFatalException : Exception
{
    public ApiFatalException(string message) : base(message)
    {
    }
}
