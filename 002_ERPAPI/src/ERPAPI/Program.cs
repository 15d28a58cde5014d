/*
 * Starts the API. It reads a Postgres connection string from DBMS_CONNECTION, telling the helper
 * whether ASPNETCORE_ENVIRONMENT is Production, and opens the shared static DBAccess before the
 * web host is built. It then configures and runs an ASP.NET Core app that serves controllers,
 * static files and OpenAPI, and falls back to index.html for unmatched routes. Controllers reach
 * the database only through that static field, so it must be opened before app.Run.
 */
using DBMS;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;

namespace ERPAPI
{
    /// <summary>
    /// API program entry.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// A single instance is shared by every controller and every request. It is created when
        /// the type loads and opened in Main.
        /// </summary>
        public static DBAccess DBAccess = new DBAccess();

        /// <summary>
        /// API program start.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // The comparison ignores case, and an unset variable counts as not Production.
            var isProduction = string.Equals(
                Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                "Production",
                StringComparison.OrdinalIgnoreCase);
            var dbConnStr = Utils.RequiredEnvironmentConfiguration.RequirePostgresConnection(
                "DBMS_CONNECTION",
                isProduction);
            Console.WriteLine("[ERPAPI] Applying catalogue EF migrations…");
            DBAccess.OpenConnection(dbConnStr);
            Console.WriteLine("[ERPAPI] PostgreSQL catalogue ready");

            // The default is written back to the environment before the builder is created, so the
            // host listens on the same URLs that are logged.
            var listenUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "http://*:5000";
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", listenUrls);
            Console.WriteLine($"[ERPAPI] Kestrel starting on {listenUrls}");
            Console.WriteLine($"[ERPAPI] Content root {AppContext.BaseDirectory}");

            // Setting the content root to the binary's folder makes static files resolve there
            // rather than from the working directory.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                // Client IP and scheme are taken from X-Forwarded-For and X-Forwarded-Proto once
                // UseForwardedHeaders runs, which happens first in the pipeline.
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            });

            builder.Services.Configure<ApiBehaviorOptions>(options =>
            {
                // Turning off the automatic 400 leaves invalid-model handling to
                // ValidateModelFilter. The factory shapes a 400 body that lists each failing field
                // with its messages.
                options.SuppressModelStateInvalidFilter = true;
                options.InvalidModelStateResponseFactory = context =>
                {
                    var validationErrors = context.ModelState
                        .Where(x => x.Value?.Errors.Count > 0)
                        .Select(x => new
                        {
                            field = x.Key,
                            messages = x.Value!.Errors.Select(e => e.ErrorMessage).ToArray()
                        });

                    var payload = new { Message = "Validation failed", validationErrors };
                    return new BadRequestObjectResult(payload);
                };
            });

            builder.Services.AddControllers(options =>
            {
            });
            // Controllers use [ServiceFilter] for this type, which resolves it from dependency
            // injection, so it must be registered here.
            builder.Services.AddScoped<ServerSDK.ValidateModelFilter>();
            ServerSDK.OpenApiBootstrap.AddBillingOpenApi(builder.Services, "ERPAPI", typeof(Program).Assembly, typeof(Models.Response<>).Assembly);

            var app = builder.Build();
            app.UseForwardedHeaders();
            // UseDefaultFiles must come before UseStaticFiles so that a request for a folder is
            // rewritten to its default file and then served.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            ServerSDK.OpenApiBootstrap.UseBillingOpenApi(app);

            app.MapControllers();
            // Any request not matched by a controller or a static file is answered with
            // index.html.
            app.MapFallbackToFile("index.html");
            app.Run();
        }
    }
}
