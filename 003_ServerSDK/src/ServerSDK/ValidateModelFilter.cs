/*
 * An MVC action filter that stops an action before it runs when model binding or validation
 * failed, and returns the collected errors in the Response envelope instead.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Models;

namespace ServerSDK
{
    public class ValidateModelFilter : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (!context.ModelState.IsValid)
            {
                string errorText = "";
                foreach (var modelError in context.ModelState)
                {
                    // Adds one line per model-state entry, e.g. "Error in Amount: The Amount field
                    // is required.\n".
                    errorText += $"Error in {modelError.Key}: {string.Join(", ", modelError.Value.Errors.Select(e => e.ErrorMessage))}\n";
                }

                Response<BackendError> response = new Response<BackendError>
                {
                    Success = false,
                    ErrorData = new BackendError(BackendError.eErrorCode.eErr0, errorText, null)
                };

                // Setting Result skips the action; the failure goes out with HTTP 200 and is
                // signalled only by Success = false.
                context.Result = new OkObjectResult(response);
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
