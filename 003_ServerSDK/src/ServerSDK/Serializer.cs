/*
 * Turns HTTP request bodies into typed objects and wraps handler results in the shared Response
 * envelope. One options instance is built once in the static constructor and reused for every
 * request: camelCase names, case-insensitive matching, and enums written as strings.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Models
{
    public static class Serializer
    {
        private static readonly JsonSerializerOptions RequestJsonOptions;

        static Serializer()
        {
            RequestJsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
            RequestJsonOptions.Converters.Add(new JsonStringEnumConverter());
        }

        public static async Task<TRequestData> ParseRequest<TRequestData>(HttpContext httpContext)
        {
            // Disposing the reader also disposes the request body stream, so each request body can
            // be read only once through this method.
            using var reader = new StreamReader(httpContext.Request.Body);

            string requestData = await reader.ReadToEndAsync();
            TRequestData? requestObject = JsonSerializer.Deserialize<TRequestData>(requestData, RequestJsonOptions);

            // A body of literal null deserializes to null rather than throwing, so it is rejected
            // here alongside malformed JSON, which Deserialize reports as JsonException itself.
            if (requestObject is null)
                throw new JsonException("Request body is missing or invalid.");

            return requestObject;
        }

        public static Response<TResponseData> EncapsulateResponse<TResponseData>(TResponseData responseData, BackendError? errorData = null)
        {
            return new Response<TResponseData>
            {
                Success = true,
                ResponseData = responseData,
                ErrorData = errorData
            };
        }
    }
}
