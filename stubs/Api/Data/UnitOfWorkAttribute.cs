// Stand-in for the maker's unit of work filter (Jalvavik.Api.Data.Filter): one transaction per
// request, committed when the action returns and rolled back when it throws.
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Data.Filter;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class UnitOfWorkAttribute<T> : Attribute, IAsyncActionFilter
{
    private readonly string _dbKey;

    public UnitOfWorkAttribute(string dbKey)
    {
        _dbKey = dbKey;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var unitOfWork = context.HttpContext.RequestServices.GetRequiredKeyedService<IUnitOfWork<T>>(_dbKey);
        var executed = await next();
        if (executed.Exception == null || executed.ExceptionHandled)
        {
            unitOfWork.CommitActiveTransaction();
        }
        else
        {
            unitOfWork.RollbackActiveTransaction();
        }
    }
}
