using System;
using Xunit;

public class DefaultThemeTests
{
    [Fact]
    public void CreateFailsInsideStringResolverWithoutTheEmbeddedTable()
    {
        // The encoded table is not shipped, so the resource stream is null and the first read fails.
        NullReferenceException error = Assert.Throws<NullReferenceException>(() => DefaultTheme.Create());
        Assert.Contains("StringResolver.Decrypt", error.StackTrace);
    }
}
