/*
 * Serves HTTP endpoints that list, read and store one hub license policy per product type, and
 * wraps each result in a Response envelope. Every action works through
 * Program.DBAccess.ProductHubLicensePolicy and maps entities with
 * ProductHubLicensePolicyResponse.FromEntity. Failures go into ErrorData as a BackendError with a
 * status-like code, and Success is not set to true.
 */
using DBMS;
using Microsoft.AspNetCore.Mvc;
using Models;
using ServerSDK;

namespace ERPAPI.Controllers
{
    [ServiceFilter(typeof(ValidateModelFilter))]
    [ApiController]
    [Route("api/product-hub-license-policy")]
    public sealed class ProductHubLicensePolicyController : ControllerBase
    {
        [HttpGet]
        public Response<List<ProductHubLicensePolicyResponse>> List()
        {
            var response = new Response<List<ProductHubLicensePolicyResponse>>();
            response.ResponseData = Program.DBAccess.ProductHubLicensePolicy.List()
                .Select(ProductHubLicensePolicyResponse.FromEntity)
                .ToList();
            response.Success = true;
            return response;
        }

        [HttpGet("{productType:int}")]
        public Response<ProductHubLicensePolicyResponse> GetByProductType(int productType)
        {
            var response = new Response<ProductHubLicensePolicyResponse>();
            // The route constraint only makes sure the value parses as an int, so integers with no
            // named ProductTypeEnum member are rejected here, before the cast.
            if (!Enum.IsDefined(typeof(ProductTypeEnum), productType))
            {
                response.ErrorData = new BackendError(400, "Product type is not valid.");
                return response;
            }

            var productTypeEnum = (ProductTypeEnum)productType;
            var entity = Program.DBAccess.ProductHubLicensePolicy.FindByProductType(productTypeEnum);
            // A null result means no policy is stored for this product type, which is reported as
            // 404 inside the envelope.
            if (entity == null)
            {
                response.ErrorData = new BackendError(404, "Product hub license policy not found.");
                return response;
            }

            response.ResponseData = ProductHubLicensePolicyResponse.FromEntity(entity);
            response.Success = true;
            return response;
        }

        [HttpPut("{productType:int}")]
        public Response<ProductHubLicensePolicyResponse> Save(
            int productType,
            [FromBody] SaveProductHubLicensePolicyRequest? body)
        {
            var response = new Response<ProductHubLicensePolicyResponse>();
            // The product type is checked before the body, so an invalid type is reported even
            // when the body is also missing.
            if (!Enum.IsDefined(typeof(ProductTypeEnum), productType))
            {
                response.ErrorData = new BackendError(400, "Product type is not valid.");
                return response;
            }

            if (body == null)
            {
                response.ErrorData = new BackendError(400, "Request body is required.");
                return response;
            }

            // GetValidationError returns a message, or null when the body is acceptable, and that
            // message text becomes the 400 error.
            var validationError = body.GetValidationError();
            if (validationError != null)
            {
                response.ErrorData = new BackendError(400, validationError);
                return response;
            }

            var productTypeEnum = (ProductTypeEnum)productType;
            // The product type comes from the route, not the body. The response is built from the
            // entity that Save returns, not from the request fields.
            var entity = body.ToPolicyFields(productTypeEnum);
            var saved = Program.DBAccess.ProductHubLicensePolicy.Save(entity);
            response.ResponseData = ProductHubLicensePolicyResponse.FromEntity(saved);
            response.Success = true;
            return response;
        }
    }
}
