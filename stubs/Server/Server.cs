// Stand-in for the real server, which cannot be had here. It plays the server's side of the protocol
// (JSON frames ending with &sup;, see src/SocketBase/Socket.cs and README.md) on 127.0.0.1 for the
// library's example and tests. Its state is loaded from data.json beside it and kept in memory, and
// every answer is computed from that state and the request.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class Server
    {
        const string End = "&sup;";
        readonly Data data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
        readonly List<Connection> connections = new List<Connection>();
        TcpListener listener;

        /// <summary>Arguments: port (0: any free port, printed), draw interval in seconds.</summary>
        public static void Main(string[] args)
        {
            Console.WriteLine($"listening on 127.0.0.1:{new Server().Start(int.Parse(args[0]), double.Parse(args[1]))}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1, draws every interval seconds, and returns the port.</summary>
        public int Start(int port, double interval)
        {
            foreach (Lottery lottery in data.lotteries)
            {
                lottery.random = new Random(lottery.seed);
                for (int i = 0; i < 10; i++)
                    lottery.Draw();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            new Thread(() => { while (true) { Thread.Sleep(TimeSpan.FromSeconds(interval)); Tick(); } }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        void Accept()
        {
            while (true)
            {
                Connection c = new Connection { socket = listener.AcceptSocket() };
                lock (data)
                    connections.Add(c);
                new Thread(() => Receive(c)) { IsBackground = true }.Start();
            }
        }

        void Receive(Connection c)
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] bytes = new byte[4096];
            char[] chars = new char[4096];
            string pending = "";
            try
            {
                int r;
                while ((r = c.socket.Receive(bytes)) > 0)
                {
                    pending += new string(chars, 0, decoder.GetChars(bytes, 0, r, chars, 0));
                    int end;
                    while ((end = pending.IndexOf(End)) >= 0)
                    {
                        lock (data)
                            Handle(c, pending.Substring(0, end));
                        pending = pending.Substring(end + End.Length);
                    }
                }
            }
            catch (SocketException) { }
            lock (data)
                connections.Remove(c);
            c.socket.Close();
        }

        /// <summary>Each lottery draws; its subscribers get planUpdatePush; every connection gets heartbeat.</summary>
        void Tick()
        {
            lock (data)
            {
                foreach (Lottery lottery in data.lotteries)
                {
                    lottery.Draw();
                    foreach (Connection c in connections.FindAll(x => x.lids.Contains(int.Parse(lottery.lid))))
                        Answer(c, "planUpdatePush", new { lottery.lid });
                }
                connections.ForEach(c => Send(c, "heartbeat"));
            }
        }

        static void Send(Connection c, string frame)
        {
            try { c.socket.Send(Encoding.UTF8.GetBytes(frame + End)); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        static void Answer(Connection c, string title, object data, int code = 200, string msg = "成功")
        {
            Send(c, JsonConvert.SerializeObject(new { code, msg, title, data = data ?? new { } }));
        }

        void Handle(Connection c, string frame)
        {
            string title = null;
            try
            {
                JObject q = JObject.Parse(frame);
                title = (string)q["title"];
                if (title != "login" && c.user == null)
                    throw new Refusal("请先登录");
                object answer = title switch
                {
                    "login" => Login(c, q),
                    "membertime" => new { c.user.score, c.user.expire_time },
                    "postAdminQun" => c.user.group == null ? new { } : new { statistics = new { c.user.group.qun_notice }, users = c.user.group.users.Select(id => data.users.Find(u => u.user_id == id)).Select(u => new { u.user_id, u.username, u.power, u.expire_time, u.online }) },
                    "foundQunList" => data.meals,
                    "selectScoreEx" => c.user.exchanges,
                    "batchDelete" => Members(c, q, u => Group(c).users.Remove(u.user_id)),
                    "managementOnline" => Members(c, q, u => u.online = (string)q["flag"]),
                    "editPermissions" => Members(c, q, u => { u.power = (int)q["power"]; u.expire_time = (DateTime)q["time"]; }),
                    "updateProclamation" => Group(c).qun_notice = (string)q["notice"],
                    "newReg" => NewReg(Group(c), q),
                    "exchangeQun" => ExchangeQun(c.user, (string)q["mealid"]),
                    "rechargeCode" => RechargeCode(c.user, (string)q["text"]),
                    "GetPlanResultForQQ" => PlanResult(q),
                    "addLidListToQQPush" => c.lids = q["lids"].ToObject<List<int>>(),
                    _ => throw new Refusal("未知请求"),
                };
                Answer(c, AnswerTitle(title), answer);
            }
            catch (Exception e)
            {
                Answer(c, AnswerTitle(title), null, e is Refusal refusal ? refusal.code : 400, e.Message);
            }
        }

        static string AnswerTitle(string title) => title == "GetPlanResultForQQ" ? "getPlanResultQqGroup" : title == "addLidListToQQPush" ? "addLidList" : title;

        object Login(Connection c, JObject q)
        {
            User user = data.users.Find(u => u.username == (string)q["username"] && u.password == (string)q["password"]) ?? throw new Refusal("用户名或密码错误");
            if (user.expire_time < DateTime.Now)
                throw new Refusal("帐号已到期，请续费", 402);
            foreach (Connection older in connections.FindAll(x => x.user == user && x != c))
            {
                Answer(older, "login", null, 202, "帐号在别处登录");
                older.user = null;
            }
            c.user = user;
            return new { powerList = data.powers, user.power, qun = user.group != null };
        }

        static Group Group(Connection c) => c.user.group ?? throw new Refusal("您还没有群");

        /// <summary>Applies the change to each member of the caller's group named in user_id (ids joined with commas).</summary>
        object Members(Connection c, JObject q, Action<User> change)
        {
            string[] ids = ((string)q["user_id"]).Split(',');
            List<string> members = Group(c).users;
            data.users.FindAll(u => ids.Contains(u.user_id) && members.Contains(u.user_id)).ForEach(change);
            return null;
        }

        object NewReg(Group group, JObject q)
        {
            string username = (string)q["regUsername"];
            if ((string)q["password"] != (string)q["repassword"])
                throw new Refusal("两次输入的密码不一致");
            if (data.users.Exists(u => u.username == username))
                throw new Refusal("用户名已存在");
            User user = new User { user_id = (data.users.Max(u => int.Parse(u.user_id)) + 1).ToString(), username = username, password = (string)q["password"], power = (int)q["power"], expire_time = (DateTime)q["expire_time"] };
            data.users.Add(user);
            group.users.Add(user.user_id);
            return new { user.user_id };
        }

        object ExchangeQun(User user, string mealid)
        {
            Meal meal = data.meals.Find(m => m.mealid == mealid) ?? throw new Refusal("套餐不存在");
            if (user.score < meal.score)
                throw new Refusal("积分不足");
            user.score -= meal.score;
            user.group ??= new Group { qun_notice = "" };
            user.exchanges.Add(new { meal.name, meal.score, time = DateTime.Now });
            return null;
        }

        object RechargeCode(User user, string text)
        {
            Code code = data.codes.Find(x => x.code == text && !x.used) ?? throw new Refusal("充值码无效或已使用");
            code.used = true;
            user.score += code.score;
            return null;
        }

        /// <summary>The plan predicts, for each position in planname, the digit drawn there one issue before.</summary>
        object PlanResult(JObject q)
        {
            Lottery lottery = data.lotteries.Find(l => l.lid == (string)q["lid"]) ?? throw new Refusal("彩种不存在");
            int[] positions = JsonConvert.DeserializeObject<string[]>((string)q["planname"]).Select(int.Parse).ToArray();
            string Predict(int issue) => string.Join(",", positions.Select(p => lottery.draws[issue - 1][p - 1]));
            int last = lottery.draws.Count - 1;
            return new
            {
                lottery.lid,
                planer = (string)q["planer"],
                num = (last + 2).ToString(),
                number = Predict(last + 1),
                planDatas = Enumerable.Range(1, last).TakeLast((int)q["phasecount"]).Select(i => new { num = (i + 1).ToString(), number = Predict(i), opencode = string.Join(",", lottery.draws[i]) }),
            };
        }
    }

    class Refusal(string msg, int code = 400) : Exception(msg)
    {
        public readonly int code = code;
    }

    class Connection
    {
        public System.Net.Sockets.Socket socket;
        public User user;
        public List<int> lids = new List<int>();
    }

    class Data
    {
        public List<object> powers;
        public List<User> users;
        public List<Meal> meals;
        public List<Code> codes;
        public List<Lottery> lotteries;
    }

    class User
    {
        public string user_id, username, password, online = "1";
        public int power, score;
        public DateTime expire_time;
        public Group group;
        public List<object> exchanges = new List<object>();
    }

    class Group
    {
        public string qun_notice;
        public List<string> users = new List<string>();
    }

    class Meal
    {
        public string mealid, name;
        public int score;
    }

    class Code
    {
        public string code;
        public int score;
        public bool used;
    }

    class Lottery
    {
        public string lid;
        public int digits, seed;
        public Random random;
        public List<string[]> draws = new List<string[]>();

        public void Draw() => draws.Add(Enumerable.Range(0, digits).Select(_ => random.Next(10).ToString()).ToArray());
    }
}
