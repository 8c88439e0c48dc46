/// <summary>
/// Fixes what SessionBoundary accepts; each refused constructor URL differs from the valid root in
/// one part: scheme, host name, port, user info, query, fragment, token or a trailing file.
/// ControllerNavigation accepts only that exact root, BookResource only paths below
/// proof-content/&lt;token&gt;/, and Resource the fixed reader file names plus book assets.
/// </summary>
public class SessionBoundaryTests
{
    /// <summary>
    /// A 32-character token that ReadingFormTests also uses in its server paths.
    /// </summary>
    internal const string Token = "sampleSessionToken_0123456789abc";
    private const string Root = "http://127.0.0.1:5000/reader/" + Token + "/";
    private const string Book = "http://127.0.0.1:5000/proof-content/" + Token + "/";

    private readonly SessionBoundary boundary = new(Root);

    [Theory]
    [InlineData("https://127.0.0.1:5000/reader/" + Token + "/")]
    [InlineData("http://localhost:5000/reader/" + Token + "/")]
    [InlineData("http://127.0.0.1/reader/" + Token + "/")]
    [InlineData("http://127.0.0.1:0/reader/" + Token + "/")]
    [InlineData("http://user@127.0.0.1:5000/reader/" + Token + "/")]
    [InlineData(Root + "?a=1")]
    [InlineData(Root + "#top")]
    [InlineData("http://127.0.0.1:5000/reader/shortToken/")]
    [InlineData(Root + "index.html")]
    public void RefusesAnyOtherEndpoint(string url)
    {
        Assert.Throws<ArgumentException>(() => new SessionBoundary(url));
    }

    [Fact]
    public void NavigatesToTheRootOnly()
    {
        Assert.Equal(Root, boundary.Controller.AbsoluteUri);
        Assert.True(boundary.ControllerNavigation(Root));
        Assert.False(boundary.ControllerNavigation(Root + "#top"));
        Assert.False(boundary.ControllerNavigation(Root + "?a=1"));
        Assert.False(boundary.ControllerNavigation(Root + "reader.js"));
        Assert.False(boundary.ControllerNavigation("http://127.0.0.1:5001/reader/" + Token + "/"));
    }

    [Fact]
    public void BookResourcesLieUnderTheSessionToken()
    {
        Assert.True(boundary.BookResource(Book + "images/cover/front.png"));
        // The token directory itself, without a trailing slash and file, is not a book resource.
        Assert.False(boundary.BookResource("http://127.0.0.1:5000/proof-content/" + Token));
        // A different token of the same length is refused, so the match depends on the token's
        // value and not only on its shape.
        Assert.False(boundary.BookResource("http://127.0.0.1:5000/proof-content/otherSessionToken_0123456789abcd/x.png"));
        Assert.False(boundary.BookResource(Root));
    }

    [Fact]
    public void ResourcesAreTheFixedReaderFilesAndBookAssets()
    {
        foreach (string name in new[] { "", "reader.js", "reader.css", "info", "passage", "position", "records", "transport" })
            Assert.True(boundary.Resource(Root + name), name);

        // Resource ignores a fragment, unlike ControllerNavigation, but the name is matched
        // case-sensitively, so Reader.js is refused.
        Assert.True(boundary.Resource(Root + "reader.js#start"));
        Assert.True(boundary.Resource(Book + "chapter.css"));
        Assert.False(boundary.Resource(Root + "Reader.js"));
        Assert.False(boundary.Resource(Root + "other.js"));
        Assert.False(boundary.Resource("http://127.0.0.1:5000/secret.txt"));
    }
}
