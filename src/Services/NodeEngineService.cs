/*
 * Client for the local conversion engine. One POST to /convert on 127.0.0.1 carries the zip of
 * source files as its body and the five options in its query; the engine answers with the zip of
 * converted files, or with an error status and a plain-text message.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace ConverterWin3.Services;

public interface IConversionEngineService
{
    Task<byte[]> ConvertBatchAsync(byte[] zip, ConversionOptions options);
}

public class NodeEngineService : IConversionEngineService
{
    private readonly HttpClient _http;

    public NodeEngineService(int port)
    {
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public async Task<byte[]> ConvertBatchAsync(byte[] zip, ConversionOptions options)
    {
        var query = $"moduleSystem={options.ModuleSystem}&strictMode={options.StrictMode}" +
                    $"&generateTsConfig={options.GenerateTsConfig}&inferTypes={options.InferTypes}" +
                    $"&handleJsx={options.HandleJsx}";
        var content = new ByteArrayContent(zip);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        var resp = await _http.PostAsync("/convert?" + query, content);
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"Conversion engine error (HTTP {(int)resp.StatusCode}): {await resp.Content.ReadAsStringAsync()}");
        return await resp.Content.ReadAsByteArrayAsync();
    }
}
