using Microsoft.AspNetCore.Mvc.Filters;

namespace WebInterface.Controllers.Filter
{
    /// <summary>
    /// An InternalException that leaves an action (one thrown outside the action's own try) becomes the same
    /// 400 { message } response that the actions give for it, instead of a 500.
    /// </summary>
    public class HttpResponseExceptionFilter : IActionFilter, IOrderedFilter
    {
        public int Order { get; } = int.MaxValue - 10;

        public void OnActionExecuting(ActionExecutingContext context)
        {
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            if (context.Exception is InternalException exception)
            {
                context.Result = InternalExceptionResponse.GetResponse(exception);
                context.ExceptionHandled = true;
            }
        }
    }
}
