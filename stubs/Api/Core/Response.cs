// Stand-in for the maker's API responses (Jalvavik.Api.Core.Enums, .Abstract, .Response and
// .Response.Factory): a result with an error code, turned into an HTTP answer by AsActionResult.
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Jalvavik.Api.Core.Enums
{
    public enum ResponseErrorCode
    {
        None,
        ValidationError,
        NotFound,
        UnknownError
    }
}

namespace Jalvavik.Api.Core.Abstract
{
    /// <summary>Base of the response bodies carried by <see cref="Response.IApiResponse{T}"/>.</summary>
    public abstract class BaseApiResponseDto
    {
    }
}

namespace Jalvavik.Api.Core.Response
{
    public interface IApiResponseMessage
    {
        bool IsApiSuccess { get; }
        ResponseErrorCode ErrorCode { get; }
        string? Message { get; }
    }

    public interface IApiResponse<out T> : IApiResponseMessage
    {
        T Response { get; }
    }

    public interface IApiPagedListResponse<T> : IApiResponseMessage
    {
        IReadOnlyList<T> Items { get; }
        int TotalCount { get; }
        int Begin { get; }
        int Count { get; }
    }

    public static class ApiResponseExtensions
    {
        /// <summary>The response as an HTTP answer, its status taken from the error code.</summary>
        public static IActionResult AsActionResult(this IApiResponseMessage response)
            => new ObjectResult(response)
            {
                StatusCode = response.ErrorCode switch
                {
                    ResponseErrorCode.None => StatusCodes.Status200OK,
                    ResponseErrorCode.ValidationError => StatusCodes.Status400BadRequest,
                    ResponseErrorCode.NotFound => StatusCodes.Status404NotFound,
                    _ => StatusCodes.Status500InternalServerError
                }
            };
    }

    internal class ApiResponseMessage : IApiResponseMessage
    {
        public bool IsApiSuccess => ErrorCode == ResponseErrorCode.None;
        public required ResponseErrorCode ErrorCode { get; init; }
        public string? Message { get; init; }
    }

    internal sealed class ApiResponse<T> : ApiResponseMessage, IApiResponse<T>
    {
        public required T Response { get; init; }
    }

    internal sealed class ApiPagedListResponse<T> : ApiResponseMessage, IApiPagedListResponse<T>
    {
        public required IReadOnlyList<T> Items { get; init; }
        public required int TotalCount { get; init; }
        public required int Begin { get; init; }
        public required int Count { get; init; }
    }
}

namespace Jalvavik.Api.Core.Response.Factory
{
    public static class ApiResponseFactory
    {
        public static IApiResponseMessage Create(ResponseErrorCode code, string? message = null)
            => new ApiResponseMessage { ErrorCode = code, Message = message };

        public static IApiResponse<T> Create<T>(ResponseErrorCode code, string message) where T : BaseApiResponseDto
            => new ApiResponse<T> { ErrorCode = code, Message = message, Response = null! };

        public static IApiResponse<T> Create<T>(ResponseErrorCode code, T response) where T : BaseApiResponseDto
            => new ApiResponse<T> { ErrorCode = code, Response = response };

        public static IApiPagedListResponse<T> CreatePagedListResponse<T>(ResponseErrorCode code, IReadOnlyList<T> items,
            int totalCount, int begin, int count)
            => new ApiPagedListResponse<T> { ErrorCode = code, Items = items, TotalCount = totalCount, Begin = begin, Count = count };
    }
}
