/*
 * Wraps one shared HttpClient. Get and Post return the body as text, while Stream hands back an
 * open body stream as soon as the headers arrive.
 */
using System.Net.Http;

namespace ObdaRix.Core;

/// <summary>Jeden wspólny HttpClient; status inny niż 2xx rzuca wyjątek.</summary>
public static class Http
{
    /// <summary>
    /// One instance serves every call, so its connection pool is reused across requests.
    /// </summary>
    public static readonly HttpClient Client = new();

    public static async Task<string> Get(string url, CancellationToken ct = default)
    {
        using var r = await Client.GetAsync(url, ct);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync(ct);
    }

    public static async Task<string> Post(string url, Dictionary<string, string> form, CancellationToken ct = default)
    {
        // FormUrlEncodedContent sends the form as application/x-www-form-urlencoded.
        using var r = await Client.PostAsync(url, new FormUrlEncodedContent(form), ct);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync(ct);
    }

    /// <summary>The caller disposes the stream, which also releases the response.</summary>
    public static async Task<Stream> Stream(string url, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns before the body is read, so large media is not buffered in
        // memory. The response is not in a using, unlike in Get and Post, because disposing it
        // here would close the returned stream.
        var r = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStreamAsync(ct);
    }
}
