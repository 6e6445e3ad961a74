/*
 * Drives CaiShenMsgHanler over TCP against a StandIn.Server that the port field starts on a free
 * loopback port, drawing every half second. xUnit builds a new instance for each test, so each
 * test gets its own server with data read afresh from data.json, and changes do not carry across
 * tests. On turns an event into a task, Done waits at most five seconds for it, Until polls state
 * that changes after an answer, and RecordingMsgBox hands out shown messages in order.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Socket.DataPackRecive;
using Socket.MsgHandler;
using Socket.SocketBase;
using Socket.Tools;
using Xunit;

class RecordingMsgBox : IMsgBox
{
    readonly BlockingCollection<string> shown = new BlockingCollection<string>();

    public void Show(string msg) => shown.Add(msg);

    public void Show(string msg, string title, string response) => shown.Add(msg);

    /// <summary>
    /// Takes the oldest shown message within five seconds, or gives null, so a missing message
    /// fails the assertion instead of blocking the test.
    /// </summary>
    public string Next() => shown.TryTake(out string msg, 5000) ? msg : null;
}

/// <summary>Each public call and event of CaiShenMsgHanler against a stand-in of its own, drawing every half second.</summary>
public class CaiShenMsgHanlerTests
{
    readonly int port = new StandIn.Server().Start(0, 0.5);
    readonly RecordingMsgBox msgBox = new RecordingMsgBox();

    /// <summary>
    /// The handler completes the task with the first value raised; later raises do nothing because
    /// of TrySetResult, and the handler is never detached.
    /// </summary>
    static Task<T> On<T>(Action<Action<T>> subscribe)
    {
        TaskCompletionSource<T> raised = new TaskCompletionSource<T>();
        subscribe(value => raised.TrySetResult(value));
        return raised.Task;
    }

    static Task On(Action<Action> subscribe) => On<bool>(raised => subscribe(() => raised(true)));

    static void Done(Task task) => Assert.True(task.Wait(5000), "the event was not raised");

    static T Done<T>(Task<T> task)
    {
        Done((Task)task);
        return task.Result;
    }

    /// <summary>
    /// Polls for up to five seconds and fails if the condition never holds; used for values
    /// refreshed by answers that no awaited event announces.
    /// </summary>
    static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

    CaiShenMsgHanler Connect() => new CaiShenMsgHanler("127.0.0.1", port, "test", msgBox);

    CaiShenMsgHanler LogIn(string username, string password = "123456")
    {
        CaiShenMsgHanler client = Connect();
        Task left = On<string>(raised => client.EventLeftTime += raised);
        client.Login(username, password);
        Done(left);
        // Returns only once the group state is settled, either NoQun or a loaded GetAdminQun, so
        // later group assertions do not race the group answer.
        Until(() => client.NoQun || client.GetAdminQun != null);
        return client;
    }

    [Fact]
    public void LoginSetsPowersThenGroupScoreAndLeftTime()
    {
        CaiShenMsgHanler client = Connect();
        Task loggedIn = On(raised => client.EventLoginSuccessful += raised);
        Task group = On(raised => client.EventAdminQunUpdate += raised);
        Task score = On(raised => client.EventScoreRef += raised);
        Task<string> left = On<string>(raised => client.EventLeftTime += raised);
        client.Login("admin", "admin123");
        // PowerList, Power and NoQun are expected to be set by the time EventLoginSuccessful
        // fires, while the group, score and left time come in later events.
        Done(loggedIn);
        Assert.Equal(new[] { 1, 2 }, client.PowerList.Select(p => p.id));
        Assert.Equal(1, client.Power);
        Assert.False(client.NoQun);
        Done(group);
        Assert.Equal("欢迎加入本群，计划每期推送。", client.GetAdminQun.statistics.qun_notice);
        Assert.Equal(new[] { "zhangsan", "lisi" }, client.GetAdminQun.users.Select(u => u.username));
        Done(score);
        Assert.Equal(20, client.Score);
        Assert.Equal("永久", Done(left));
    }

    [Fact]
    public void LoginRefusedForWrongPasswordAndExpiredAccount()
    {
        Connect().Login("admin", "wrong");
        Assert.Equal("用户名或密码错误", msgBox.Next());
        // StandIn.Server refuses the expired account with code 402 rather than 400; the test
        // checks only the message text.
        Connect().Login("zhaoliu", "123456");
        Assert.Equal("帐号已到期，请续费", msgBox.Next());
    }

    [Fact]
    public void SecondLoginOfTheSameAccountOrAClosedConnectionQuitsTheLogin()
    {
        CaiShenMsgHanler first = LogIn("wangwu");
        Task quit = On(raised => first.EventQuitLogin += raised);
        // Logging in the same account again makes StandIn.Server send the first connection a login
        // answer with code 202, which must raise EventQuitLogin there.
        LogIn("wangwu");
        Done(quit);
        TcpListener closing = new TcpListener(IPAddress.Loopback, 0);
        closing.Start();
        CaiShenMsgHanler client = new CaiShenMsgHanler("127.0.0.1", ((IPEndPoint)closing.LocalEndpoint).Port, "test", msgBox);
        quit = On(raised => client.EventQuitLogin += raised);
        // The listener accepts and at once closes the socket, so a connection closed by the other
        // side must also raise EventQuitLogin.
        closing.AcceptSocket().Close();
        Done(quit);
    }

    [Fact]
    public void FoundQunListThenExchangeQunTakesScoreAndGivesGroup()
    {
        CaiShenMsgHanler client = LogIn("wangwu");
        Assert.True(client.NoQun);
        Task<List<FoundQunList>> meals = On<List<FoundQunList>>(raised => client.EventGroupItemsLoadComPletion += raised);
        client.FoundQunList();
        FoundQunList meal = Done(meals)[0];
        Assert.Equal(("1", "包月群", 100), (meal.mealid, meal.name, meal.score));
        Task exchanged = On(raised => client.eventExChangeQun += raised);
        client.exchangeQun(meal.mealid);
        Done(exchanged);
        Assert.False(client.NoQun);
        Assert.Empty(client.GetAdminQun.users);
        // Score is polled until 20, which is 100 below the score before the exchange, so a second
        // 100-point exchange must then be refused.
        Until(() => client.Score == 20);
        client.exchangeQun(meal.mealid);
        Assert.Equal("积分不足", msgBox.Next());
    }

    [Fact]
    public void SelectScoreExHoldsTheExchangeMade()
    {
        CaiShenMsgHanler client = LogIn("wangwu");
        Task exchanged = On(raised => client.eventExChangeQun += raised);
        client.exchangeQun("1");
        Done(exchanged);
        Task<List<selectScoreEx>> records = On<List<selectScoreEx>>(raised => client.eventSelectScoreEx += raised);
        client.SelectScoreEx();
        selectScoreEx record = Assert.Single(Done(records));
        Assert.Equal(("包月群", 100), (record.name, record.score));
        Assert.True(DateTime.Now - record.time < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void ManagementOnlineEditPermissionsAndBatchDeleteShowInTheRefreshedGroup()
    {
        CaiShenMsgHanler client = LogIn("admin", "admin123");
        QunUser User(string id) => client.GetAdminQun.users.Find(u => u.user_id == id);
        client.managementOnline("2", "0");
        Assert.Equal("更新成功！", msgBox.Next());
        Until(() => User("2").online == "0");
        // This two-id call is expected to show two success messages and leave user 2 online ("1")
        // and user 3 offline ("0").
        client.managementOnline("2", "3", "1");
        Assert.Equal("更新成功！", msgBox.Next());
        Assert.Equal("更新成功！", msgBox.Next());
        Until(() => User("2").online == "1" && User("3").online == "0");
        client.EditPermissions("3", "1", "2030-05-01");
        Assert.Equal("修改成功！", msgBox.Next());
        Until(() => User("3").power == 1 && User("3").expire_time == new DateTime(2030, 5, 1));
        client.BatchDelete("2");
        Assert.Equal("更新成功！", msgBox.Next());
        // Only user 2 may leave the group; user 3 staying checks that the delete goes by the given
        // id.
        Until(() => User("2") == null && User("3") != null);
    }

    [Fact]
    public void NewRegAddsUserToTheGroupUnlessPasswordsDiffer()
    {
        CaiShenMsgHanler client = LogIn("admin", "admin123");
        client.newReg("xiaoming", "abc123", "abc123", "2099-01-01", "2");
        Assert.Equal("注册成功！", msgBox.Next());
        // The group is reloaded explicitly and polled until the new member shows with power 2.
        client.GetPostAdminQun();
        Until(() => client.GetAdminQun.users.Exists(u => u.username == "xiaoming" && u.power == 2));
        client.newReg("xiaohong", "abc123", "abc124", "2099-01-01", "2");
        Assert.Equal("两次输入的密码不一致", msgBox.Next());
    }

    [Fact]
    public void UpdateProclamationChangesTheNotice()
    {
        CaiShenMsgHanler client = LogIn("admin", "admin123");
        Task updated = On(raised => client.eventUpdateProclamation += raised);
        client.updateProclamation("今晚停推一期");
        Done(updated);
        Assert.Equal("修改成功！", msgBox.Next());
        // The notice is expected to change on the client when eventUpdateProclamation fires,
        // before any reload; the reload below checks that the server kept it.
        Assert.Equal("今晚停推一期", client.GetAdminQun.statistics.qun_notice);
        Task group = On(raised => client.EventAdminQunUpdate += raised);
        client.GetPostAdminQun();
        Done(group);
        Assert.Equal("今晚停推一期", client.GetAdminQun.statistics.qun_notice);
    }

    [Fact]
    public void RechargeCodeAddsScoreAndRefusesAnUnknownCode()
    {
        CaiShenMsgHanler client = LogIn("wangwu");
        client.rechargeCode("CZ8A61F3", "10001");
        Assert.Equal("充值成功！", msgBox.Next());
        // A recharge answer makes HaoYunLaiMsgHandler request member time again, so the raised
        // score arrives later and is polled.
        Until(() => client.Score == 220);
        client.rechargeCode("CZ000000", "10001");
        Assert.Equal("充值码无效或已使用", msgBox.Next());
    }

    [Fact]
    public void QQLotteryPlansArePushedAfterEachDrawUntilEndQQpush()
    {
        CaiShenMsgHanler client = LogIn("admin", "admin123");
        var pushes = new BlockingCollection<(nextPlan next, List<PlanResult> results, LotteryInformation lottery)>();
        client.eventQQGroupPush += (next, results, lottery) => pushes.Add((next, results, lottery));
        var updates = new BlockingCollection<string>();
        client.EventPlanUpdatePush += push => updates.Add(push.lid);
        // lotteryId "2" matches fc3d's LotteryId, and the first EventPlanUpdatePush is expected to
        // carry that lid.
        client.lotteryId = "2";
        LotteryInformation ssc = new LotteryInformation { Phasecount = "3", Planer = "A", Planname = new List<string> { "1", "3" }, LotteryId = "1" };
        LotteryInformation fc3d = new LotteryInformation { Phasecount = "5", Planer = "B", Planname = new List<string> { "2" }, LotteryId = "2" };
        client.GetQQLotteryPlans(new List<LotteryInformation> { ssc, fc3d });
        HashSet<string> sscIssues = new HashSet<string>();
        // Loops until ssc has been pushed for two different next issues, so it must be pushed
        // again after a draw. Each push must hold Phasecount history rows with one digit per
        // Planname position, e.g. two digits for ssc's positions 1 and 3.
        while (sscIssues.Count < 2)
        {
            Assert.True(pushes.TryTake(out var push, 5000));
            Assert.Equal(int.Parse(push.lottery.Phasecount), push.results.Count);
            Assert.All(push.results, r => Assert.Equal(push.lottery.Planname.Count, r.number.Split(',').Length));
            if (push.lottery == ssc)
                sscIssues.Add(push.next.num);
        }
        Assert.True(updates.TryTake(out string lid, 5000));
        Assert.Equal("2", lid);
        client.EndQQpush();
        // EndQQpush must stop both kinds of push: a second lets pushes already under way arrive,
        // the loop drains them, and then 1.5 seconds, three draw intervals, must pass with nothing
        // new.
        Thread.Sleep(1000);
        while (pushes.TryTake(out _) || updates.TryTake(out _)) { }
        Thread.Sleep(1500);
        Assert.Empty(pushes);
        Assert.Empty(updates);
    }
}
