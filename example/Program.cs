// Logs in with the library and prints the group, the score and the remaining member time.
// Arguments: host port username password
using Socket.MsgHandler;
using Socket.SocketBase;

/// <summary>
/// Prints each message and sets Shown, which Main waits on for at most ten seconds.
/// </summary>
class ConsoleMsgBox : IMsgBox
{
    public readonly ManualResetEventSlim Shown = new ManualResetEventSlim();

    public void Show(string msg)
    {
        Console.WriteLine($"消息：{msg}");
        Shown.Set();
    }

    /// <summary>
    /// The titled overload drops title and response and reuses the one-argument Show, so it sets
    /// Shown as well.
    /// </summary>
    public void Show(string msg, string title, string response) => Show(msg);
}

static class Program
{
    static int Main(string[] args)
    {
        ConsoleMsgBox msgBox = new ConsoleMsgBox();
        CaiShenMsgHanler client;
        try
        {
            client = new CaiShenMsgHanler(args[0], int.Parse(args[1]), "example", msgBox);
        }
        catch (SockQuitException)
        {
            Console.WriteLine($"无法连接到 {args[0]}:{args[1]}");
            return 1;
        }
        string leftTime = null;
        ManualResetEventSlim qun = new ManualResetEventSlim();
        // Both handlers are attached before Login so that answers arriving soon after it are not
        // missed.
        client.EventAdminQunUpdate += qun.Set;
        client.EventLeftTime += left => { leftTime = left; msgBox.Shown.Set(); };
        client.Login(args[2], args[3]);
        // Shown is set by any message as well as by the remaining time, so a message such as a
        // refused login wakes Main with leftTime still null, and Main then exits with 1.
        if (!msgBox.Shown.Wait(10000) || leftTime == null)
            return 1;
        if (!client.NoQun && qun.Wait(5000))
        {
            Console.WriteLine($"群公告：{client.GetAdminQun.statistics.qun_notice}");
            client.GetAdminQun.users.ForEach(u => Console.WriteLine($"群成员：{u.username} 权限{u.power} 到期{u.expire_time:yyyy-MM-dd} 在线{u.online}"));
        }
        Console.WriteLine($"积分：{client.Score}");
        Console.WriteLine($"剩余时间：{leftTime}");
        return 0;
    }
}
