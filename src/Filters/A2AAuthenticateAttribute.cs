using Microsoft.AspNetCore.Mvc.Filters;

namespace PelmeTro.API.Filters;

[AttributeUsage(AttributeTargets.Class)]
public sealed class A2AAuthenticateAttribute : Attribute, IAsyncActionFilter
{
    public Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next) => next();
}
