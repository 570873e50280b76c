/*
 * Fetches the blocked list over HTTP using settings from the AppLockerSync section. It logs one
 * line per blocked item and returns 0, or returns 1 when no list comes back.
 */
using calmeVan.Service.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
var settings = builder.Configuration.GetSection("AppLockerSync");

builder.Services.AddHttpClient<BlockedListClient>(client =>
    {
        client.BaseAddress = new Uri(settings["ApiUrl"]!);
        client.DefaultRequestHeaders.Add("X-Api-Key", settings["ApiKey"]);
        // HttpClient.Timeout covers the whole send, including any retries made by the policy
        // handler below.
        client.Timeout = TimeSpan.FromSeconds(settings.GetValue<int>("TimeoutSeconds"));
    })
    .AddPolicyHandler((services, request) =>
        BlockedListClient.GetRetryPolicy(services.GetRequiredService<ILogger<BlockedListClient>>()));

using var host = builder.Build();
var logger = host.Services.GetRequiredService<ILogger<Program>>();
var result = await host.Services.GetRequiredService<BlockedListClient>().GetBlockedListAsync();

// The tests show a 404, a non-JSON body, a null blockedItems and a timeout all ending here; a 401
// instead throws uncaught out of the program.
if (result == null)
{
    logger.LogError("No se obtuvo la lista de bloqueo.");
    return 1;
}

foreach (var item in result.BlockedItems)
{
    logger.LogInformation("Bloqueado: {Name} | Editor: {Publisher} | Producto: {ProductName} | Ruta: {Path} | Version: {FileVersion}",
        item.Name, item.Publisher, item.ProductName, item.Path, item.FileVersion);
}

return 0;
