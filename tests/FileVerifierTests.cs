/*
 * Feeds a hand-written manifest to FileVerifier.ParseManifest. It checks the status VerifyAsync
 * gives each file set up in a fresh temporary folder.
 */
namespace CylaRen.Tests;

public class FileVerifierTests
{
    [Fact]
    public async Task ManifestLinesComeOutAsOneStatusEach()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", "ok.txt"), "hello");
        File.WriteAllText(Path.Combine(root, "resized.txt"), "hello!");
        File.WriteAllText(Path.Combine(root, "edited.txt"), "jello");
        const string sha = "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824"; // sha256("hello")
        // Comment lines, blank lines and malformed lines are dropped, including one whose size
        // isn't a number. Lines may end in CRLF or LF, and the line with the upper-case hash is
        // still kept.
        var manifest = FileVerifier.ParseManifest(
            "# comment\r\ndata/ok.txt|5|" + sha + "\r\n\r\nmissing.txt|5|" + sha + "\nresized.txt|5|" + sha +
            "\nedited.txt|5|" + sha.ToUpperInvariant() + "\nnot a line\nbad|size|" + sha + "\n");

        var results = await new FileVerifier(root).VerifyAsync(manifest, new Progress<VerifyProgress>(_ => { }), default);

        // Results follow manifest order. resized.txt differs in size, while edited.txt has the
        // same five bytes of length as hello and differs only in content.
        Assert.Equal(
            [("data/ok.txt", VerifyStatus.Ok), ("missing.txt", VerifyStatus.Missing), ("resized.txt", VerifyStatus.Changed), ("edited.txt", VerifyStatus.Changed)],
            results.Select(r => (r.RelativePath, r.Status)));
    }
}
