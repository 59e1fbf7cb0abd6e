// Stand-in for the maker's identity framework (Jalvavik.Api.Auth.Identity). The sign-in service
// behind the token is a plain stand-in: the bearer token is looked up in the host's settings
// under Auth:Tokens:{token}; none or an unknown one is refused with 401.
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Auth.Identity.Dto
{
    /// <summary>Base of a host's permissions class.</summary>
    public abstract class BaseApiPermissions
    {
    }

    public class ApiLinkedWorkspace
    {
        public string WorkspaceId { get; set; } = "";
    }

    /// <summary>What a token tells of its account, as written in the host's settings.</summary>
    public class ApiTokenMetaData
    {
        public string ProjectId { get; set; } = "";
        public string AccountId { get; set; } = "";
        public List<ApiLinkedWorkspace> LinkedWorkspaces { get; set; } = [];
        public List<string> Permissions { get; set; } = [];

        /// <exception cref="ApiNotFoundException">The account has no link to the workspace.</exception>
        public void ValidateWorkspaceLink(string workspaceId)
        {
            if (!LinkedWorkspaces.Any(w => w.WorkspaceId == workspaceId))
            {
                throw new ApiNotFoundException("Workspace not found");
            }
        }
    }
}

namespace Jalvavik.Api.Auth.Identity.Abstract
{
    /// <summary>Base of a host's auth configurator.</summary>
    public abstract class BaseApiAuthConfigurator<TPermissions> where TPermissions : BaseApiPermissions
    {
    }

    /// <summary>
    /// A controller whose actions need a bearer token; an <see cref="ApiException"/> that an action
    /// throws is answered with its error code's status.
    /// </summary>
    public abstract class BaseTokenProtectedController : Controller
    {
        public ApiTokenMetaData MetaData { get; private set; } = null!;

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            string header = context.HttpContext.Request.Headers.Authorization.ToString();
            string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            var settings = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            var metaData = token.Length == 0 ? null : settings.GetSection($"Auth:Tokens:{token}").Get<ApiTokenMetaData>();
            if (metaData == null)
            {
                context.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
                return;
            }

            MetaData = metaData;
            var executed = await next();
            if (executed.Exception is ApiException exception && !executed.ExceptionHandled)
            {
                executed.Result = ApiResponseFactory.Create(exception.ErrorCode, exception.Message).AsActionResult();
                executed.ExceptionHandled = true;
            }
        }
    }
}

namespace Jalvavik.Api.Auth.Identity.Filter
{
    /// <summary>Answers 403 when the token lacks the permission.</summary>
    public sealed class ApiRequiredPermissionAttribute : ActionFilterAttribute
    {
        private readonly string _permission;

        public ApiRequiredPermissionAttribute(string permission)
        {
            _permission = permission;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.Controller is not Abstract.BaseTokenProtectedController controller
                || !controller.MetaData.Permissions.Contains(_permission))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}
