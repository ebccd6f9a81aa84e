using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using PelmeTro.API.Middleware;

namespace PelmeTro.API.Filters;

/// <summary>
/// A2A request authentication: requests without credentials pass (the program's own senders send
/// none); a Bearer token that is present but does not validate is refused with 401.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class A2AAuthenticateAttribute : Attribute, IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && await AuthMiddleware.ValidateJwtAndGetAgent(header["Bearer ".Length..].Trim(), context.HttpContext.RequestServices) == null)
        {
            context.Result = new UnauthorizedObjectResult(new { error = "Invalid bearer token" });
            return;
        }
        await next();
    }
}
