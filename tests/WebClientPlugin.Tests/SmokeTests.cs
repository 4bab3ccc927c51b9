using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
public class SmokeTests
{
    [Fact]
    public void Identity()
    {
        Assert.Equal("1.0.2", new WebClientPlugin.GeneralClass().GetModuleVersion());
    }
}
