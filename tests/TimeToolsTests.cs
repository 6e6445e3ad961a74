/*
 * Checks RemainingTimeShow's wording: a span lasting to 2099 gives "永久", a negative span gives
 * "已到期！", and shorter spans give their largest units, a month counting 30 days, so 45 days 3 hours
 * reads "1月15天3小时".
 */
using Socket.Tools;
using Xunit;

public class TimeToolsTests
{
    [Fact]
    public void RemainingTimeShowNamesTheLargestUnitsLeft()
    {
        Assert.Equal("永久", TimeTools.RemainingTimeShow(new DateTime(2099, 12, 31) - DateTime.Now));
        Assert.Equal("1月15天3小时", TimeTools.RemainingTimeShow(new TimeSpan(45, 3, 0, 0)));
        Assert.Equal("3天4小时5分钟", TimeTools.RemainingTimeShow(new TimeSpan(3, 4, 5, 0)));
        Assert.Equal("2小时5分钟", TimeTools.RemainingTimeShow(new TimeSpan(2, 5, 0)));
        Assert.Equal("0分钟30秒", TimeTools.RemainingTimeShow(TimeSpan.FromSeconds(30)));
        Assert.Equal("已到期！", TimeTools.RemainingTimeShow(TimeSpan.FromMinutes(-5)));
    }
}
