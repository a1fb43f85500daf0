using Xunit;

public class StringCacheTests
{
    [Fact]
    public void InsertThenFindAndMisses()
    {
        StringResolver.StringCache cache = new StringResolver.StringCache();
        cache.Insert(5, "five");
        Assert.Equal("five", cache.Find(5));
        // 21 starts probing at the slot 5 holds, passes it and stops at the next empty slot.
        Assert.Null(cache.Find(21));
        cache.Insert(5, "again");
        Assert.Equal("again", cache.Find(5));
        Assert.Equal(1, cache.GetCount());
    }

    [Fact]
    public void GrowingPastCapacityKeepsEveryEntry()
    {
        StringResolver.StringCache cache = new StringResolver.StringCache();
        // Every key is a multiple of 16, so all of them first collide in slot 0.
        for (int i = 1; i <= 100; i++)
        {
            cache.Insert(i << 4, i.ToString());
        }
        Assert.Equal(100, cache.GetCount());
        for (int i = 1; i <= 100; i++)
        {
            Assert.Equal(i.ToString(), cache.Find(i << 4));
        }
    }
}
