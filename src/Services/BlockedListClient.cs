/*
 * Fetches a blocked-item list over HTTP from the client's base address and deserializes it. Most
 * failures are logged and return null, so the caller can skip a cycle. A 401 instead throws
 * UnauthorizedAccessException, which is rethrown past the general handlers. GetRetryPolicy builds
 * a separate Polly policy that retries transient errors and 429 responses; it acts only when a
 * caller attaches it to the HttpClient's handler pipeline.
 */
using Polly;
using Polly.Extensions.Http;
using calmeVan.Service.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace calmeVan.Service.Services;

public class BlockedListClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<BlockedListClient> _logger;

    public BlockedListClient(HttpClient httpClient, ILogger<BlockedListClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Handles network errors, 5xx and 408 as transient, plus 429. It retries up to three times
    /// with delays of 2^(attempt-1) seconds: attempt 1 waits 1s, attempt 2 waits 2s, attempt 3
    /// waits 4s. The fourth outcome is returned as is.
    /// </summary>
    public static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy(ILogger logger) =>
        HttpPolicyExtensions
            .HandleTransientHttpError()
            .OrResult(msg => msg.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(
                3,
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)),
                (outcome, timeSpan, retryCount, context) =>
                {
                    // Result is null when an exception caused the retry, so the status falls back
                    // to "N/A" and the exception message is logged instead.
                    var statusCode = outcome.Result?.StatusCode.ToString() ?? "N/A";
                    var reason = outcome.Exception?.Message ?? $"HTTP {statusCode}";
                    logger.LogWarning("Reintento {RetryCount}/3 tras {Delay}s. Error: {Error}", retryCount, timeSpan.TotalSeconds, reason);
                });

    public async Task<BlockedListResponse?> GetBlockedListAsync(CancellationToken cancellationToken = default)
    {
        // Used only for logging, because the request below uses an empty relative URI, which
        // resolves to BaseAddress itself.
        var url = _httpClient.BaseAddress?.ToString() ?? "N/A";
        _logger.LogInformation("Conectando a API: {Url}", url);
        _logger.LogInformation("Timeout configurado: {Timeout}s", _httpClient.Timeout.TotalSeconds);

        try
        {
            var response = await _httpClient.GetAsync("", cancellationToken);
            _logger.LogInformation("Respuesta HTTP: {StatusCode} ({ReasonPhrase})", (int)response.StatusCode, response.ReasonPhrase);

            // Checked before the general success test so that a bad key escalates instead of
            // quietly returning null like other error codes.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _logger.LogCritical("CRITICO: API respondio 401 Unauthorized. Verifica el ApiKey en appsettings.json (AppLockerSync.ApiKey).");
                throw new UnauthorizedAccessException("API key invalida o ausente. El servicio no puede continuar.");
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("API respondio con codigo de error HTTP {StatusCode}. No se procesara la respuesta.", (int)response.StatusCode);
                return null;
            }

            var contentLength = response.Content.Headers.ContentLength;
            // ContentLength is null when the server sends no length header, such as a chunked
            // response, and is logged as -1.
            _logger.LogInformation("Contenido recibido: {Bytes} bytes. Deserializando JSON...", contentLength ?? -1);

            var result = await response.Content.ReadFromJsonAsync<BlockedListResponse>(cancellationToken);

            if (result == null)
            {
                _logger.LogError("ERROR: La respuesta JSON es nula o no se pudo deserializar.");
                return null;
            }

            // An absent array keeps the empty-list initializer, so this catches only an explicit
            // null in the JSON.
            if (result.BlockedItems == null)
            {
                _logger.LogError("ERROR: El JSON recibido no contiene el array 'blockedItems'.");
                return null;
            }

            _logger.LogInformation("JSON deserializado OK. {Count} items en 'blockedItems'. Version: {Version}, UltimaActualizacion: {LastUpdated}",
                result.BlockedItems.Count, result.Version, result.LastUpdated);

            return result;
        }
        catch (UnauthorizedAccessException)
        {
            // Needed because the catch-all below would otherwise swallow the 401 and return null.
            throw;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "ERROR HTTP al conectar con {Url}: {Message}", url, ex.Message);
            _logger.LogError("Detalles: StatusCode={StatusCode}, HttpRequestError={Error}", ex.StatusCode, ex.HttpRequestError);
            return null;
        }
        catch (TaskCanceledException ex)
        {
            // This also runs when the caller's token is cancelled, which is logged as a timeout
            // too.
            _logger.LogError(ex, "TIMEOUT: La solicitud a {Url} excedio el tiempo de espera ({Timeout}s).", url, _httpClient.Timeout.TotalSeconds);
            return null;
        }
        catch (Exception ex)
        {
            // Also catches JSON parse errors from ReadFromJsonAsync.
            _logger.LogError(ex, "ERROR INESPERADO al consultar la API: {Message}", ex.Message);
            return null;
        }
    }
}
