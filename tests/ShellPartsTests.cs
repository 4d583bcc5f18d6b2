/*
 * Unit tests for shell-side parts that need no window: the screen lock mode, the quick-link allow
 * list, the lock wallpaper's range parsing, local address and content type, and SliceStream. Each
 * part is fed literal input and checked through its return values.
 */
namespace Cafe.Agent.Tests;

public class ShellPartsTests
{
    [Fact]
    public void Screen_mode_applies_the_first_call_then_only_changes()
    {
        var mode = new ScreenMode();
        // The first Change returns true even for false; after that only a real change returns
        // true.
        Assert.True(mode.Change(false));
        Assert.False(mode.Change(false));
        Assert.True(mode.Change(true));
        Assert.True(mode.Locked);
        Assert.False(mode.Change(true));
    }

    [Fact]
    public void Quick_links_allow_only_what_the_cafe_listed_last()
    {
        var guard = new QuickLinkGuard();
        Assert.False(guard.Allows("https://a.example/"));
        // An item without a url is skipped, and only the exact URL is allowed.
        guard.Update("""{"type":"quick_links","payload":{"items":[{"title":"A","url":"https://a.example/"},{"title":"B"}]}}""");
        Assert.True(guard.Allows("https://a.example/"));
        Assert.False(guard.Allows("https://a.example/x"));
        Assert.False(guard.Allows(null));
        // Update replaces the list instead of adding to it.
        guard.Update("""{"type":"quick_links","payload":{"items":[{"url":"https://b.example/"}]}}""");
        Assert.False(guard.Allows("https://a.example/"));
        Assert.True(guard.Allows("https://b.example/"));
    }

    [Theory]
    [InlineData(null, 1000, "whole")]
    [InlineData("bytes=0-99", 1000, "0-99")]
    [InlineData("bytes=500-", 1000, "500-999")]
    [InlineData("bytes=-100", 1000, "900-999")]
    [InlineData("bytes=1000-", 1000, "416")]
    [InlineData("bytes=-0", 1000, "416")]
    [InlineData("bytes=5-2", 1000, "whole")]
    [InlineData("bytes=0-1,5-6", 1000, "whole")]
    public void Wallpaper_range_gives_slice_whole_file_or_416(string? header, long length, string expected)
    {
        // The test reads Range as null for the whole file, (from, to) for a slice, and a negative
        // from for 416. With length 1000, 500- ends at 999 and -100 covers 900 to 999; a start at
        // 1000 or an empty suffix gives 416; a reversed range or several ranges give the whole
        // file.
        var range = LockWallpaper.Range(header, length);
        Assert.Equal(expected, range is not var (from, to) ? "whole" : from < 0 ? "416" : $"{from}-{to}");
    }

    [Fact]
    public void Wallpaper_that_exists_is_served_under_the_local_address_and_a_missing_one_left_out()
    {
        const string path = @"C:\cafe\Lock.JPG";
        var wallpaper = new LockWallpaper();
        // The existence check and the number function are passed in; the number becomes the served
        // file name, with the extension lower-cased.
        var line = wallpaper.Apply(
            """{"type":"cafe_info","payload":{"name":"Café","wallpaper":"C:\\cafe\\Lock.JPG"}}""",
            p => p == path, _ => 638000000000000000);
        var payload = AgentMessage.TryParse(line)!.Payload;
        var address = payload.GetProperty("wallpaper").GetString()!;
        Assert.Equal(LockWallpaper.Origin + "638000000000000000.jpg", address);
        Assert.Equal("Café", payload.GetProperty("name").GetString());
        // Resolve maps the address back to the path, and an unknown number resolves to null.
        Assert.Equal(path, wallpaper.Resolve(address));
        Assert.Null(wallpaper.Resolve(LockWallpaper.Origin + "1.jpg"));
        Assert.Equal("image/jpeg", LockWallpaper.ContentType(path));

        // A missing wallpaper is removed from the payload, and the earlier address no longer
        // resolves.
        line = wallpaper.Apply("""{"type":"cafe_info","payload":{"wallpaper":"C:\\gone.png"}}""", _ => false, _ => 1);
        Assert.False(AgentMessage.TryParse(line)!.Payload.TryGetProperty("wallpaper", out _));
        Assert.Null(wallpaper.Resolve(address));
    }

    [Fact]
    public void Slice_stream_reads_exactly_its_window()
    {
        var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        // A 20-byte window starting at offset 10 of a 100-byte stream.
        using var slice = new SliceStream(new MemoryStream(bytes), 10, 20);
        var read = new MemoryStream();
        // Copying in 7-byte chunks reads 7, 7, then 6 bytes, and nothing past offset 29.
        slice.CopyTo(read, 7);
        Assert.Equal(bytes[10..30], read.ToArray());
        Assert.Equal(20, slice.Length);
        // Once the window is used up, Read returns 0.
        Assert.Equal(0, slice.Read(new byte[4], 0, 4));
    }
}
