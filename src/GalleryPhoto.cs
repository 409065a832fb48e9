/*
 * Holds one gallery item read from JSON fields; the ignored properties derive video status, an
 * absolute address and a preview from Url and Type.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace WelroTor;

public sealed class GalleryPhoto
{
    private BitmapImage? _thumbnail;

    [JsonIgnore]
    public bool IsVideo => Type.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ||
        Path.GetExtension(Url).ToLowerInvariant() is ".mp4" or ".webm" or ".mov";

    [JsonIgnore]
    public BitmapImage? Thumbnail
    {
        get
        {
            // Videos and unparsable addresses return null on every call, before the cache is
            // checked.
            if (IsVideo || !Uri.TryCreate(PublicUrl, UriKind.Absolute, out Uri? uri))
                return null;
            if (_thumbnail is not null)
                return _thumbnail;

            _thumbnail = new BitmapImage();
            _thumbnail.BeginInit();
            _thumbnail.UriSource = uri;
            _thumbnail.CacheOption = BitmapCacheOption.OnDemand;
            _thumbnail.DecodePixelWidth = 500;
            _thumbnail.EndInit();
            // Freezing the cached decode, 500 pixels wide, makes it read-only so one instance can
            // be reused across threads; a remote image cannot be frozen while it downloads, so it
            // is frozen once the download completes.
            if (_thumbnail.IsDownloading)
                _thumbnail.DownloadCompleted += (_, _) => _thumbnail.Freeze();
            else
                _thumbnail.Freeze();
            return _thumbnail;
        }
    }

    [JsonIgnore]
    public string PublicUrl => Uri.TryCreate(Url, UriKind.Absolute, out _)
        ? Url
        : "https://cdn.photo-gallery.example/" + Url.TrimStart('/');

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "Photo";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";
}
