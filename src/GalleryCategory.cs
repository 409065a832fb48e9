/*
 * Category model read from JSON, where a missing id or name defaults to an empty string and parent
 * may be null.
 */
using System.Text.Json.Serialization;

namespace WelroTor;

public sealed class GalleryCategory
{
    [JsonPropertyName("id")]     public string  Id     { get; set; } = "";
    [JsonPropertyName("name")]   public string  Name   { get; set; } = "";
    [JsonPropertyName("parent")] public string? Parent { get; set; }
}
