/*
 * Each test logs in a fresh account with a chosen starting balance, gets the gateway from
 * EnsureGatewayAsync and calls one service. It checks both the reply and the server's own records,
 * such as PointsOf. Server-side helpers such as AdjustPoints, PublishNotice, DeliverExchange and
 * MarkOrderPaid change state and trigger the pushes under test. Each test disposes its AuthManager
 * at the end.
 */
using MelriVan.Services.Backend;
using Xunit;

namespace MelriVan.Tests.Backend;

/// <summary>Points, shop, lottery, resources, notices, devices and billing, through AuthManager's gateway.</summary>
[Collection("backend")]
public sealed class ServiceTests(BackendFixture fx)
{
    [Fact]
    public async Task CheckIn_CreditsOnce_SecondIsRefused()
    {
        var (auth, _) = await fx.LoggedInAsync();
        var gw = await auth.EnsureGatewayAsync();
        var (credits, streak) = await gw.DailyCheckInAsync();
        // A first check-in credits 10 points with a streak of 1, and a repeat is refused with code
        // 409.
        Assert.Equal(10, credits);
        Assert.Equal(1, streak);
        await auth.RefreshUserInfoAsync();
        Assert.True(auth.UserInfo!.TodayCheckedIn);
        Assert.Equal(10, auth.Points);
        var again = await Assert.ThrowsAsync<ObnevelApiException>(() => gw.DailyCheckInAsync());
        Assert.Equal(409, again.Code);
        auth.Dispose();
    }

    [Fact]
    public async Task Lottery_InfoAndDraw_ChargesCostAndPaysPrize_RefusedWithoutPoints()
    {
        var (auth, phone) = await fx.LoggedInAsync(points: 15);
        var gw = await auth.EnsureGatewayAsync();
        var info = await gw.GetLotteryAsync();
        Assert.True(info.Enabled);
        Assert.Equal(15, info.Balance);
        Assert.Equal(4, info.Sectors.Count);

        var draw = await gw.LotteryDrawAsync();
        double prize = draw.PrizeType == 1 ? draw.Points : 0;
        // The balance after a draw is the start minus the cost plus the prize, and the prize
        // counts only when PrizeType is 1.
        Assert.Equal(15 - info.CostPoints + prize, draw.Balance);
        Assert.Equal(fx.Server.PointsOf(phone), draw.Balance);
        Assert.Equal(info.Sectors[draw.SectorIndex].Name, draw.PrizeName);
        // ApplyPoints sets the local balance from the draw reply without a refresh.
        auth.ApplyPoints(draw.Balance);
        Assert.Equal(draw.Balance, auth.Points);

        // Adjusting by minus the current balance brings it to zero, so the next draw can't pay its
        // cost.
        fx.Server.AdjustPoints(phone, -fx.Server.PointsOf(phone), "clear");
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.LotteryDrawAsync());
        var (logs, total) = await gw.GetMyLotteryLogsAsync(1, 20);
        // Only the successful draw is logged.
        Assert.Equal(1, total);
        auth.Dispose();
    }

    [Fact]
    public async Task Shop_ExchangeTakesStockAndPoints_TooFewPointsRefused_ListedInMyExchanges()
    {
        var (auth, _) = await fx.LoggedInAsync(points: 60);
        var gw = await auth.EnsureGatewayAsync();
        var item = (await gw.GetShopItemsAsync()).Single(i => i.Id == 1);
        long stock = item.Stock;

        // With 60 points the first exchange succeeds and the second is refused with 400, so item 1
        // costs more than 30; the refused one leaves the stock at one less than before.
        var result = await gw.ExchangeAsync(item.Id, "", null);
        Assert.Equal(60 - item.PointsCost, result.NewPoints);
        Assert.Equal(stock - 1, result.NewStock);
        Assert.False(string.IsNullOrEmpty(result.DeliverText));

        var poor = await Assert.ThrowsAsync<ObnevelApiException>(() => gw.ExchangeAsync(item.Id, "", null));
        Assert.Equal(400, poor.Code);
        Assert.Equal(stock - 1, (await gw.GetShopItemsAsync()).Single(i => i.Id == 1).Stock);

        var (mine, total) = await gw.GetMyExchangesAsync(1, 50);
        Assert.Equal(1, total);
        Assert.Equal(item.Name, mine[0].ItemName);
        Assert.Equal(result.DeliverText, mine[0].DeliverText);
        auth.Dispose();
    }

    [Fact]
    public async Task Resources_ListAndDownload_ChargesOnceAndHonoursLocks()
    {
        var (auth, phone) = await fx.LoggedInAsync(points: 20);
        var gw = await auth.EnsureGatewayAsync();
        // The seeded catalogue has two categories, and listing category 0 reports a total of
        // three.
        Assert.Equal(2, (await gw.GetResourceCategoriesAsync()).Count);
        var (all, total) = await gw.GetResourceListAsync(0, 1, 20);
        Assert.Equal(3, total);
        var paid = all.Single(r => r.RequiredPoints > 0);

        // 20 points is too few for the paid resource, and a top-up to 40 lets it through.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.DownloadResourceAsync(paid.Id));
        fx.Server.AdjustPoints(phone, 20, "top up");
        var first = await gw.DownloadResourceAsync(paid.Id);
        Assert.Equal(paid.RequiredPoints, first.ChargedPoints);
        Assert.StartsWith(fx.Server.SiteBaseUrl, first.Url);
        // A repeat download charges 0, so the balance ends at 40 minus a single charge.
        Assert.Equal(0, (await gw.DownloadResourceAsync(paid.Id)).ChargedPoints);
        Assert.Equal(40 - paid.RequiredPoints, fx.Server.PointsOf(phone));

        var vipOnly = all.Single(r => r.Locked);
        // The locked resource is refused even though the account has points.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.DownloadResourceAsync(vipOnly.Id));
        auth.Dispose();
    }

    [Fact]
    public async Task Feedback_IsStoredAndListed_EmptyRefused()
    {
        var (auth, _) = await fx.LoggedInAsync();
        var gw = await auth.EnsureGatewayAsync();
        long id = await gw.SubmitFeedbackAsync("[bug反馈] 画面卡住");
        Assert.True(id > 0);
        // A message of only whitespace is refused.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.SubmitFeedbackAsync("  "));
        var (items, total) = await gw.GetMyFeedbacksAsync(1, 20);
        Assert.Equal(1, total);
        Assert.Equal("[bug反馈] 画面卡住", items[0].Content);
        auth.Dispose();
    }

    [Fact]
    public async Task Notices_PushedThenFetchedUnread_MarkReadRemovesThem()
    {
        var (auth, phone) = await fx.LoggedInAsync();
        var pushed = Wait.Tcs<CastNotice>();
        auth.Notice += n => pushed.TrySetResult(n);
        long first = fx.Server.PublishNotice("维护通知", "今晚维护", true, phone);
        long second = fx.Server.PublishNotice("活动", "签到翻倍", false, phone);
        // Only the first push completes the source, so the assertions see the first notice.
        var n = await Wait.For(pushed);
        Assert.Equal("维护通知", n.Title);
        Assert.Equal("今晚维护", n.Content);

        var unread = Wait.Tcs<IReadOnlyList<CastUnreadNotice>>();
        auth.UnreadNotices += list => unread.TrySetResult(list);
        await auth.FetchUnreadNoticesSafeAsync();
        // The unread list comes through the UnreadNotices event in publish order.
        Assert.Equal(new[] { first, second }, (await Wait.For(unread)).Select(x => x.Id));
        var (_, lastId, hasMore) = await auth.Gateway!.GetNoticesAsync(1);
        Assert.Equal(first, lastId);
        // Called with 1, the lastId is the first notice and hasMore is true because the second is
        // still unread.
        Assert.True(hasMore);

        await auth.MarkNoticeReadAsync(first);
        var (left, _, _) = await auth.Gateway!.GetNoticesAsync();
        // After the first is marked read, only the second is left.
        Assert.Equal(second, Assert.Single(left).Id);
        auth.Dispose();
    }

    [Fact]
    public async Task PointsAndExchangePushes_ReachAuthEvents()
    {
        var (auth, phone) = await fx.LoggedInAsync(points: 600);
        var points = Wait.Tcs<CastPointsNotice>();
        var exchange = Wait.Tcs<CastExchangeNotice>();
        auth.PointsNotice += p => points.TrySetResult(p);
        auth.ExchangeNotice += x => exchange.TrySetResult(x);

        // An adjustment of 5 on a balance of 600 pushes points 5, balance 605 and the remark.
        fx.Server.AdjustPoints(phone, 5, "活动奖励");
        var p = await Wait.For(points);
        Assert.Equal(5, p.Points);
        Assert.Equal(605, p.Balance);
        Assert.Equal("活动奖励", p.Remark);

        var gw = await auth.EnsureGatewayAsync();
        // Exchanging item 2 with a contact text and a size option gives status 4; delivering it on
        // the server then pushes its delivery text.
        var physical = await gw.ExchangeAsync(2, "张三 13900000000", new Dictionary<string, string> { ["size"] = "L" });
        Assert.Equal(4, physical.Status);
        fx.Server.DeliverExchange(physical.Id, "SF123");
        var x = await Wait.For(exchange);
        Assert.Equal("SF123", x.DeliverText);
        auth.Dispose();
    }

    [Fact]
    public async Task Cast_StartAndStopReported_FreeCapEnforced_DevicesListed()
    {
        var (auth, _) = await fx.LoggedInAsync();
        var gw = await auth.EnsureGatewayAsync();
        await gw.StartCastAsync("dev-a", "A", "Pixel", "sa", "1080x2400");
        var two = await gw.StartCastAsync("dev-b", "B", "Pixel", "sb", "1080x2400");
        // ApplyUserInfo copies the cast reply into UserInfo, so CastCount reads 2 without a
        // refresh.
        auth.ApplyUserInfo(two);
        Assert.Equal(2, auth.UserInfo!.CastCount);
        Assert.Equal(2, auth.CloudDeviceCount);
        // A third cast goes past the free cap of 2 and is refused.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.StartCastAsync("dev-c", "C", "Pixel", "sc", ""));

        // Stopping one cast drops the count to 1 and marks only that device inactive.
        var stopped = await gw.StopCastAsync("dev-a");
        Assert.Equal(1, stopped.CastCount);
        var devices = await gw.GetMyDevicesAsync();
        Assert.False(devices.Single(d => d.DeviceId == "dev-a").CastActive);
        Assert.True(devices.Single(d => d.DeviceId == "dev-b").CastActive);
        auth.Dispose();
    }

    [Fact]
    public async Task Recharge_PlansAndOrderStayUnpaid_CardKeyRefused_PaidOnlyByServer()
    {
        var (auth, _) = await fx.LoggedInAsync();
        var gw = await auth.EnsureGatewayAsync();
        var group = Assert.Single(await gw.GetPlanGroupedAsync());
        var plan = group.Plans[0];
        var order = await gw.CreateOrderAsync(plan.Id);
        // A new order costs the plan's price, carries a payment code URL and starts at status 0.
        Assert.Equal(plan.PriceFen, order.AmountFen);
        Assert.False(string.IsNullOrEmpty(order.CodeUrl));
        Assert.Equal(0, (await gw.GetOrderStatusAsync(order.OrderNo)).Status);
        // An unknown card key is refused and leaves VIP off.
        await Assert.ThrowsAsync<ObnevelApiException>(() => gw.RedeemCardKeyAsync("ABCD-EFGH"));
        await auth.RefreshUserInfoAsync();
        Assert.False(auth.IsVipActive);

        // Only the server marking the order paid moves its status to 1; after a refresh VIP is
        // active and CloudDeviceCount takes the plan's DeviceCount.
        fx.Server.MarkOrderPaid(order.OrderNo);
        Assert.Equal(1, (await gw.GetOrderStatusAsync(order.OrderNo)).Status);
        await auth.RefreshUserInfoAsync();
        Assert.True(auth.IsVipActive);
        Assert.Equal(plan.DeviceCount, auth.CloudDeviceCount);
        auth.Dispose();
    }
}
