/*
 * Exposes user records over HTTP under api/user, reading and writing through the shared static
 * Program.DBAccess.User store. Each action builds a Response envelope. On its success path it
 * fills ResponseData and sets Success; when it rejects a request it puts a status code and message
 * in ErrorData. The actions set no HTTP status themselves, so callers must inspect the envelope.
 * Entities leave the controller only after UserResponse.FromEntity converts them.
 */
using DBMS;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers
{
    /// <summary>
    /// ServiceFilter resolves ValidateModelFilter from dependency injection, so the filter must be
    /// registered there for these routes to run.
    /// </summary>
    [ServiceFilter(typeof(ValidateModelFilter))]
    [ApiController]
    [Route("api/user")]
    public class UserController : ControllerBase
    {
        private readonly ILogger<UserController> _logger;

        public UserController(ILogger<UserController> logger)
        {
            _logger = logger;
        }

        [HttpGet("id/{gidUser}")]
        public Response<UserResponse> Get(Guid gidUser)
        {
            var response = new Response<UserResponse>();
            // A null from Get means no user has that id, and it becomes a 404 in ErrorData.
            var user = Program.DBAccess.User.Get(gidUser);
            if (user == null)
            {
                response.ErrorData = new BackendError(404, "User not found.");
                return response;
            }

            response.ResponseData = UserResponse.FromEntity(user);
            response.Success = true;
            return response;
        }

        [HttpGet("email/{email}")]
        public Response<UserResponse> GetByEmail(string email)
        {
            var response = new Response<UserResponse>();
            // The email is looked up as given; a miss yields the same 404 envelope.
            var user = Program.DBAccess.User.FindByEmail(email);
            if (user == null)
            {
                response.ErrorData = new BackendError(404, "User not found.");
                return response;
            }

            response.ResponseData = UserResponse.FromEntity(user);
            response.Success = true;
            return response;
        }

        [HttpGet]
        public Response<List<UserResponse>> List()
        {
            var response = new Response<List<UserResponse>>();
            // Every stored user is converted, and an empty store yields an empty list with Success
            // still true.
            response.ResponseData = Program.DBAccess.User.List()
                .Select(UserResponse.FromEntity)
                .ToList();
            response.Success = true;
            return response;
        }

        [HttpPut]
        public Response<UserResponse> CreateNew([FromBody] CreateUserRequest body)
        {
            var response = new Response<UserResponse>();
            if (body == null)
            {
                response.ErrorData = new BackendError(400, "Request body is required.");
                return response;
            }

            // A missing password is stored as an empty string rather than passed as null, and Add
            // signals failure with Guid.Empty.
            var id = Program.DBAccess.User.Add(body.Email, body.Password ?? string.Empty, body.UserData);
            if (id != Guid.Empty)
            {
                // The record is reread so the response reflects what was stored; if either step
                // fails, this method sets neither ResponseData nor ErrorData.
                var created = Program.DBAccess.User.Get(id);
                if (created != null)
                {
                    response.ResponseData = UserResponse.FromEntity(created);
                    response.Success = true;
                }
            }

            return response;
        }

        [HttpPut("replacepassword/{gidUser}")]
        public Response<bool> ReplacePassword(Guid gidUser, [FromBody] ReplaceUserPasswordRequest body)
        {
            var response = new Response<bool>();
            // A whitespace-only password is rejected along with a missing body.
            if (body == null || string.IsNullOrWhiteSpace(body.Password))
            {
                response.ErrorData = new BackendError(400, "Password is required.");
                return response;
            }

            // Success only means the call ran, and whether a password was changed is carried by
            // the returned bool.
            response.ResponseData = Program.DBAccess.User.UpdatePassword(gidUser, body.Password);
            response.Success = true;
            return response;
        }

        [HttpDelete("{gidUser}")]
        public Response<bool> Delete(Guid gidUser)
        {
            var response = new Response<bool>();
            // As with ReplacePassword, the bool from Delete carries the outcome while Success is
            // set regardless.
            response.ResponseData = Program.DBAccess.User.Delete(gidUser);
            response.Success = true;
            return response;
        }
    }
}
