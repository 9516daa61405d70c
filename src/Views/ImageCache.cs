using Avalonia.Media.Imaging;
using ObdaRix.Core;

namespace ObdaRix.Views;

/// <summary>
/// Plakaty, loga i tła: jedno pobranie na URL i szerokość (równoczesne wywołania dzielą je),
/// w pamięci najwyżej Max bitmap.
/// </summary>
public static class ImageCache
{
    private const int Max = 400;
    private static readonly Dictionary<string, Bitmap> Cache = [];
    private static readonly Queue<string> Order = new();
    private static readonly Dictionary<string, Task<Bitmap?>> Pending = [];

    private static string Key(string url, int width) => width + "|" + url;

    public static Bitmap? Peek(string url, int width)
    {
        lock (Cache) return Cache.GetValueOrDefault(Key(url, width));
    }

    public static Task<Bitmap?> Get(string url, int width)
    {
        var k = Key(url, width);
        lock (Cache)
        {
            if (Cache.TryGetValue(k, out var hit)) return Task.FromResult<Bitmap?>(hit);
            if (Pending.TryGetValue(k, out var t)) return t;
            return Pending[k] = Task.Run(() => Load(url, width, k));
        }
    }

    private static async Task<Bitmap?> Load(string url, int width, string k)
    {
        Bitmap? bmp = null;
        try
        {
            await using var s = await Http.Stream(url);
            // Decoding needs a seekable stream.
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            ms.Position = 0;
            bmp = Bitmap.DecodeToWidth(ms, width);
        }
        catch { /* no image: the placeholder stays */ }
        lock (Cache)
        {
            Pending.Remove(k);
            if (bmp != null)
            {
                Cache[k] = bmp;
                Order.Enqueue(k);
                // The oldest entries go first; bitmaps still on screen stay alive through their Image.
                while (Order.Count > Max) Cache.Remove(Order.Dequeue());
            }
        }
        return bmp;
    }
}
