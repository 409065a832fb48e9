/*
 * Tests the gallery models, the part of the program that loads without WPF.
 */
using System.Text.Json;
using Xunit;

namespace WelroTor.Tests;

public class GalleryModelTests
{
    [Fact]
    public void CategoryChoiceIndentsThreeSpacesPerDepthLevel()
    {
        Assert.Equal("Photos", new CategoryChoice { Id = "1", Name = "Photos", Depth = 0 }.ToString());
        // Depth 2 times three spaces gives the six spaces before the name; depth 0 adds none.
        Assert.Equal("      Plage", new CategoryChoice { Id = "7", Name = "Plage", Depth = 2 }.ToString());
    }

    [Fact]
    public void GalleryCategoryReadsJsonWithDefaults()
    {
        // An empty JSON object leaves Id and Name at their empty-string defaults and Parent at
        // null.
        var empty = JsonSerializer.Deserialize<GalleryCategory>("{}")!;
        Assert.Equal("", empty.Id);
        Assert.Equal("", empty.Name);
        Assert.Null(empty.Parent);

        // Lower-case JSON keys such as "id" and "parent" fill the matching properties.
        var child = JsonSerializer.Deserialize<GalleryCategory>("""{"id":"7","name":"Plage","parent":"3"}""")!;
        Assert.Equal(("7", "Plage", "3"), (child.Id, child.Name, child.Parent));
    }

    [Fact]
    public void GalleryPhotoIsVideoFromTypeOrExtension()
    {
        // The type check ignores case, so "VIDEO/mp4" counts even though the URL has no extension.
        Assert.True(new GalleryPhoto { Type = "VIDEO/mp4", Url = "clip" }.IsVideo);
        // With an empty Type, the URL's extension decides, also ignoring case, as .MP4 and .Mov
        // show.
        Assert.True(new GalleryPhoto { Type = "", Url = "a/clip.MP4" }.IsVideo);
        Assert.True(new GalleryPhoto { Type = "", Url = "a/clip.webm" }.IsVideo);
        Assert.True(new GalleryPhoto { Type = "", Url = "a/clip.Mov" }.IsVideo);
        Assert.False(new GalleryPhoto { Type = "image/jpeg", Url = "a/photo.jpg" }.IsVideo);
    }

    [Fact]
    public void GalleryPhotoPublicUrlKeepsAbsoluteAndJoinsRelativeToCdn()
    {
        Assert.Equal("https://img.example/a.jpg", new GalleryPhoto { Url = "https://img.example/a.jpg" }.PublicUrl);
        // A relative URL is joined to the CDN base with one slash between them.
        Assert.Equal("https://cdn.photo-gallery.example/uploads/a.jpg", new GalleryPhoto { Url = "uploads/a.jpg" }.PublicUrl);
    }
}
