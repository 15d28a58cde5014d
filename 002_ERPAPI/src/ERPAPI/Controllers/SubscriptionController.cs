/*
 * Serves subscription read, list, create and delete, and manages per-user access levels on a
 * subscription, with every result wrapped in a Response envelope. All reads and writes go through
 * the static Program.DBAccess. The permission actions first check that ids are non-empty and that
 * the subscription (and, for saves, the user) exists, and only then touch UserAccess. A saved
 * permission is read back from the store before it is returned.
 */
using DBMS;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers
{
    [ServiceFilter(typeof(ValidateModelFilter))]
    [ApiController]
    [Route("api/subscription")]
    public class SubscriptionController : ControllerBase
    {
        private readonly ILogger<SubscriptionController> _logger;

        public SubscriptionController(ILogger<SubscriptionController> logger)
        {
            _logger = logger;
        }

        [HttpGet("{subscriptionId}")]
        public Response<SubscriptionResponse> Get(Guid subscriptionId)
        {
            var response = new Response<SubscriptionResponse>();
            var subscription = Program.DBAccess.Subscription.Get(subscriptionId);
            if (subscription == null)
            {
                response.ErrorData = new BackendError(404, "Subscription not found.");
                return response;
            }

            response.ResponseData = SubscriptionResponse.FromEntity(subscription);
            response.Success = true;
            return response;
        }

        [HttpGet]
        public Response<List<SubscriptionResponse>> List()
        {
            var response = new Response<List<SubscriptionResponse>>();
            response.ResponseData = Program.DBAccess.Subscription.List()
                .Select(SubscriptionResponse.FromEntity)
                .ToList();
            response.Success = true;
            return response;
        }

        [HttpPut]
        public Response<SubscriptionResponse> CreateNew([FromBody] CreateSubscriptionRequest? body)
        {
            var response = new Response<SubscriptionResponse>();
            if (body == null)
            {
                response.ErrorData = new BackendError(400, "Request body is required.");
                return response;
            }

            // The body validates its own license fields, and any message it returns is sent back
            // as a 400.
            var licenseError = body.GetLicenseValidationError();
            if (licenseError != null)
            {
                response.ErrorData = new BackendError(400, licenseError);
                return response;
            }

            var id = Program.DBAccess.Subscription.Add(body.ToEntity());
            // When Add returns Guid.Empty, or the new row cannot be read back, the response comes
            // back with Success not set and no ErrorData.
            if (id != Guid.Empty)
            {
                var created = Program.DBAccess.Subscription.Get(id);
                if (created != null)
                {
                    response.ResponseData = SubscriptionResponse.FromEntity(created);
                    response.Success = true;
                }
            }

            return response;
        }

        [HttpDelete("{subscriptionId}")]
        public Response<bool> Delete(Guid subscriptionId)
        {
            var response = new Response<bool>();
            // Delete is tried only for an existing subscription; an unknown id yields an empty
            // response with no ErrorData. When it is tried, ResponseData carries Delete's own
            // result while Success is set to true either way.
            if (Program.DBAccess.Subscription.Get(subscriptionId) != null)
            {
                response.ResponseData = Program.DBAccess.Subscription.Delete(subscriptionId);
                response.Success = true;
            }
            return response;
        }

        [HttpGet("{subscriptionId}/permissions")]
        public Response<List<UserAccessListItemResponse>> GetUserAccessBySubscription(Guid subscriptionId)
        {
            var response = new Response<List<UserAccessListItemResponse>>();
            // The subscription is not checked to exist here, so an unknown id produces whatever
            // ListBySubscription returns for it, not a 404.
            response.ResponseData = Program.DBAccess.UserAccess
                .ListBySubscription(subscriptionId)
                .Select(UserAccessListItemResponse.FromEntity)
                .ToList();
            response.Success = true;
            return response;
        }

        [HttpPut("{subscriptionId}/permissions")]
        public Response<UserAccessListItemResponse> SaveUserAccess(Guid subscriptionId, [FromBody] SaveUserAccessRequest body)
        {
            var response = new Response<UserAccessListItemResponse>();
            if (subscriptionId == Guid.Empty)
            {
                response.ErrorData = new BackendError(400, "Subscription id is required.");
                return response;
            }

            // Although the parameter is not declared nullable, a missing body is still checked for
            // explicitly.
            if (body == null)
            {
                response.ErrorData = new BackendError(400, "Request body is required.");
                return response;
            }

            if (body.IdUser == Guid.Empty)
            {
                response.ErrorData = new BackendError(400, "User id is required.");
                return response;
            }

            // Rejects any value that has no named AccessLevel member.
            if (!Enum.IsDefined(typeof(AccessLevel), body.AccessLevel))
            {
                response.ErrorData = new BackendError(400, "Access level must be between 1 and 5.");
                return response;
            }

            // The subscription is checked before the user, so when both are missing the
            // subscription error is the one reported.
            if (Program.DBAccess.Subscription.Get(subscriptionId) == null)
            {
                response.ErrorData = new BackendError(404, "Subscription not found.");
                return response;
            }

            if (Program.DBAccess.User.Get(body.IdUser) == null)
            {
                response.ErrorData = new BackendError(404, "User not found.");
                return response;
            }

            Program.DBAccess.UserAccess.Save(body.IdUser, subscriptionId, body.AccessLevel);
            // Save's outcome is confirmed by finding this user's row in the subscription's list,
            // so the response shows what the store actually holds.
            var saved = Program.DBAccess.UserAccess.ListBySubscription(subscriptionId)
                .Find(a => a.IdUser == body.IdUser);
            response.ResponseData = saved != null ? UserAccessListItemResponse.FromEntity(saved) : null;
            // A row that was saved but not found again is treated as a 500 rather than as success
            // with no data.
            response.Success = response.ResponseData != null;
            if (!response.Success)
            {
                response.ErrorData = new BackendError(500, "Permission was saved but could not be read back.");
            }

            return response;
        }

        [HttpDelete("{subscriptionId}/permissions/{userId}")]
        public Response<bool> DeleteUserAccess(Guid subscriptionId, Guid userId)
        {
            var response = new Response<bool>();
            if (subscriptionId == Guid.Empty)
            {
                response.ErrorData = new BackendError(400, "Subscription id is required.");
                return response;
            }

            if (userId == Guid.Empty)
            {
                response.ErrorData = new BackendError(400, "User id is required.");
                return response;
            }

            if (Program.DBAccess.Subscription.Get(subscriptionId) == null)
            {
                response.ErrorData = new BackendError(404, "Subscription not found.");
                return response;
            }

            // No user existence check is made; a false result from Delete means there was no row
            // for this user and subscription pair.
            if (!Program.DBAccess.UserAccess.Delete(userId, subscriptionId))
            {
                response.ErrorData = new BackendError(404, "Permission not found for this user and subscription.");
                return response;
            }

            response.ResponseData = true;
            response.Success = true;
            return response;
        }
    }
}
