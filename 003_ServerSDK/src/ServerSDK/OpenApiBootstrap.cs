/*
 * Sets up OpenAPI (Swagger) document generation for a billing API and serves the generated
 * document with its browsable UI. Call AddBillingOpenApi on the service collection at startup to
 * define one "v1" document and merge XML doc comments from two assemblies. Call UseBillingOpenApi
 * on the built app to expose the JSON and the UI. The JSON path given to the UI must match the
 * "v1" document name passed to SwaggerDoc.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ServerSDK
{
    public static class OpenApiBootstrap
    {
        public static IServiceCollection AddBillingOpenApi(
            this IServiceCollection services,
            string apiTitle,
            Assembly hostAssembly,
            Assembly modelsAssembly)
        {
            services.AddEndpointsApiExplorer();
            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc(
                    "v1",
                    new OpenApiInfo
                    {
                        Title = apiTitle,
                        Version = "v1",
                        Description =
                            "Billing authentication HTTP API. Protected routes require an Auth header (tilde-separated key:value pairs, e.g. userId, ipAddress, hash for users or endpointId and hash for endpoints).",
                    });

                // Both assemblies are read so that summaries on models defined outside the host
                // also show in the schema; an assembly without an XML file adds nothing.
                IncludeXmlComments(options, hostAssembly);
                IncludeXmlComments(options, modelsAssembly);
            });

            return services;
        }

        public static WebApplication UseBillingOpenApi(this WebApplication app)
        {
            app.UseSwagger();
            app.UseSwaggerUI(options =>
            {
                options.SwaggerEndpoint("/swagger/v1/swagger.json", "v1");
                options.RoutePrefix = "swagger";
            });

            return app;
        }

        private static void IncludeXmlComments(SwaggerGenOptions options, Assembly assembly)
        {
            // Location is empty for assemblies loaded from bytes or bundled into a single-file
            // app, so there is no path to find the XML file from.
            if (string.IsNullOrEmpty(assembly.Location))
                return;

            string xmlPath = Path.ChangeExtension(assembly.Location, ".xml");
            if (File.Exists(xmlPath))
                options.IncludeXmlComments(xmlPath, includeControllerXmlComments: false);
        }
    }
}
