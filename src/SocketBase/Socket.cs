/*
 * Runs a TCP client on background threads. The constructor connects and starts a sending thread
 * and a receiving thread, and SocketHandler adds a third that hands messages to the message
 * handler. Outgoing text is queued by Send(string), taken off every 100 ms and written with the
 * delimiter appended. Incoming bytes go to SocketAdhesionHandle, which keeps partial data between
 * reads, cuts the stream into messages that end with the delimiter and queues each one in pushMsgs
 * for PushToViewThread. All loops share SocketNotClose, and clearing it ends them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Socket.SocketBase
{
    class Socket
    {
        /// <summary>
        /// Socket对象
        /// </summary>
        System.Net.Sockets.Socket ServerSocket;
        /// <summary>
        /// 数据分包字符串（扫描枪分包字符串）
        /// </summary>
        private string _splitStr;

        /// <summary>
        /// Socket接收线程
        /// </summary>
        private Thread threadRecive;
        /// <summary>
        /// Socket发送线程
        /// </summary>
        private Thread threadSend;

        /// <summary>
        /// Guards SendMsgs between callers of Send(string) and the sending thread.
        /// </summary>
        protected object objSend = new object();

        //消息粘连处理类
        private SocketAdhesionHandle socketAdhesionHandle;
        //发送消息容器
        List<string> SendMsgs = new List<string>();
        /// <summary>
        /// Complete messages waiting for the view thread; the receiving thread adds to it under
        /// objPush.
        /// </summary>
        protected List<string> pushMsgs = new List<string>();
        protected object objPush = new object();
        /// <summary>
        /// Loop flag for every worker thread; QuitLogin or ThreadDispose clears it, and each loop
        /// then exits at its next check.
        /// </summary>
        protected bool SocketNotClose = true;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="uri">连接的IP地址</param>
        /// <param name="prot">端口号</param>
        /// <param name="splitStr">数据分包字符串（扫描枪分包字符串）</param>
        protected Socket(string uri, int prot, string splitStr)
        {
            _splitStr = splitStr;
            socketAdhesionHandle = new SocketAdhesionHandle(Encoding.UTF8, splitStr);
            socketAdhesionHandle.CommLineEvent += SocketAdhesionHandle_CommLineEvent;
            // IPAddress.Parse throws FormatException for anything that is not an IP literal,
            // before any socket is created, so host names are not accepted.
            IPAddress _ip = IPAddress.Parse(uri);
            ServerSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            SocketNotClose = true;
            try
            {
                // The connect blocks. Any failure here or while starting the threads closes the
                // socket and comes out as SockQuitException.
                ServerSocket.Connect(new IPEndPoint(_ip, prot));
                threadRecive = new Thread(Recive)
                {
                    IsBackground = true,
                    Name = "Recive"
                };
                threadRecive.Start();
                threadSend = new Thread(Send)
                {
                    IsBackground = true,
                    Name = "Send"
                };
                threadSend.Start();
            }
            catch (Exception)
            {
                ServerSocket.Close();
                throw new SockQuitException();
            }
        }

        /// <summary>
        /// 发送数据线程
        /// </summary>
        void Send()
        {
            // Sends one message per 100 ms pass, oldest first, taking it out under the lock so the
            // socket write happens outside the lock.
            while (SocketNotClose)
            {
                if (SendMsgs.Count() > 0)
                {
                    string msg = "";
                    lock (objSend)
                    {
                        msg = SendMsgs[0];
                        SendMsgs.Remove(msg);
                    }
                    SendMsg(msg);
                }
                Thread.Sleep(100);
            }
        }
        void SendMsg(string msg)
        {
            try
            {
                // The delimiter is appended here. Send errors are discarded, so a failed message
                // is dropped and not retried.
                ServerSocket.Send(Encoding.UTF8.GetBytes(msg + "&sup;"));
            }
            catch (Exception) { }
        }
        void Recive()
        {
            while (SocketNotClose)
            {
                // Reads at most 10 KB per call; a longer message spans several reads and
                // SocketAdhesionHandle joins it.
                byte[] bytes = new byte[1024 * 10];
                int r = 0;
                try
                {
                    r = ServerSocket.Receive(bytes);
                }
                catch (SocketException)
                {
                }
                // A zero count means the peer closed or Receive threw SocketException. The first
                // such read shuts the connection down, and continue lets the loop condition end
                // the thread.
                if (r == 0)
                {
                    //连接已断开
                    if (SocketNotClose)
                        QuitLogin();
                    continue;
                }
                // Only the r bytes actually read are passed on.
                byte[] pks = bytes.Take(r).ToArray();
                socketAdhesionHandle.AddData(pks);
            }
        }

        /// <summary>
        /// 消息粘连处理类，粘连的Json字符串拆分完成发送数据事件。
        /// </summary>
        /// <param name="data"></param>
        private void SocketAdhesionHandle_CommLineEvent(string data)
        {
            // Runs on the receiving thread; the lock pairs with the removal in PushToViewThread.
            lock (objPush)
            {
                pushMsgs.Add(data);
            }
        }

        /// <summary>
        /// 发送数据方法
        /// </summary>
        /// <param name="msg"></param>
        protected void Send(string msg)
        {
            lock (objSend)
            {
                SendMsgs.Add(msg);
            }
        }

        /// <summary>
        /// 注销接收到的退出登录，或连接已断开
        /// </summary>
        protected virtual void QuitLogin()
        {
            SocketNotClose = false;
            ServerSocket.Shutdown(SocketShutdown.Both);
            ServerSocket.Close();
        }

        /// <summary>
        /// 关闭线程
        /// </summary>
        public virtual void ThreadDispose()
        {
            // Only stops the loops and leaves the socket open, so a thread blocked in Receive
            // returns only when data arrives or the connection drops.
            SocketNotClose = false;
        }
    }

    /// <summary>
    /// Turns a byte stream into strings split at the delimiter. storage keeps the bytes after the
    /// last delimiter until a later read completes them. Splitting on bytes before decoding keeps a
    /// multi-byte UTF-8 character intact when a read cuts through it.
    /// </summary>
    class SocketAdhesionHandle
    {
        public event Action<string> CommLineEvent;
        byte[] storage = new byte[0];

        byte[] endByte;
        string endSt;
       Encoding encoding;

        object lockObj = new object();
        public  SocketAdhesionHandle(Encoding encoding, string endCharacter)
        {
            this.encoding = encoding;
            endSt = endCharacter;
            endByte = encoding.GetBytes(endCharacter);
        }

        /// <summary>
        /// Fast path: when nothing is stored and the chunk ends with the delimiter, the whole chunk
        /// is used. Otherwise the chunk joins storage and is cut after the last delimiter. Example
        /// with delimiter &amp;sup;: a read of 'A&amp;sup;B' emits A and stores 'B'; a later read
        /// of '&amp;sup;' makes 'B&amp;sup;', which emits B and leaves storage empty.
        /// </summary>
        public void AddData(byte[] bytes)
        {
            byte[] commlinesData;
            lock (lockObj)
            {
                if (storage.Length == 0)
                    if (compareEndByte(bytes, endByte))
                        commlinesData = bytes;
                    else
                    {
                        CommLinesSplit split = subCommLines(bytes);
                        storage = split.Surplus;
                        commlinesData = split.CommLines;
                    }
                else
                {
                    storage = storage.Concat(bytes).ToArray();
                    CommLinesSplit split = subCommLines(storage);
                    storage = split.Surplus;
                    commlinesData = split.CommLines;
                }
            }
            string cs = encoding.GetString(commlinesData);
            // The delimiter is passed as a regular expression pattern and matched ignoring case.
            string[] arrMessage = Split(cs, endSt);
            // The decoded text ends with the delimiter, so the last piece is empty and skipped, as
            // are empty pieces between adjacent delimiters. When no delimiter has arrived yet, the
            // empty text gives one empty piece and no event is raised.
            for (int i = 0; i < arrMessage.Length-1; i++)
            {
                if (string.IsNullOrEmpty(arrMessage[i]))
                    continue;
                CommLineEvent?.Invoke(arrMessage[i]);
            }

        }
        /// <summary>
        /// Drops any partial message held between reads.
        /// </summary>
        public void ClearBuffer()
        {
            lock (lockObj)
            {
                storage = new byte[0];
            }
        }

        /// <summary>
        /// True when the last bytes of a equal the last bytes of b, compared over the shorter
        /// length. For a = 'x&amp;sup;' and b = '&amp;sup;', the five trailing bytes match.
        /// </summary>
        private bool compareEndByte(byte[] a, byte[] b)
        {
            int ai = a.Length - 1;
            int bi = b.Length - 1;
            int shorterLastIndex = ai >= bi ? bi : ai;
            for (int i = 0; i <= shorterLastIndex; i++)
            {
                if (a[ai--] != b[bi--])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Cuts after the last delimiter found: CommLines ends with it and Surplus holds what
        /// follows. With no delimiter, all bytes stay in Surplus.
        /// </summary>
        private CommLinesSplit subCommLines(byte[] bytes)
        {
            CommLinesSplit split = new CommLinesSplit();
            int fenindex = IndexOf(bytes, endByte, 0);
            if (fenindex == -1)
            {
                split.CommLines = new byte[0];
                split.Surplus = bytes;
                return split;
            }
            else
            {
                split.CommLines = bytes.Take(fenindex + endByte.Length).ToArray();
                split.Surplus = bytes.Skip(fenindex + endByte.Length).ToArray();
                return split;
            }
        }
        /// <summary>
        /// Searches from the end by scanning reversed copies, then converts the reversed position
        /// back, so the result is the start of the last match. Example: a 10-byte source that ends
        /// with a 5-byte delimiter matches at reversed j = 0 and returns 10 - 0 - 5 = 5. Null or
        /// empty inputs, or a source shorter than the pattern, return -1.
        /// </summary>
        internal int IndexOf(byte[] srcBytes, byte[] searchBytes, int startIndex = 0)
        {
            if (srcBytes == null) { return -1; }
            if (searchBytes == null) { return -1; }
            if (srcBytes.Length <= startIndex) { return -1; }
            if (srcBytes.Length == 0) { return -1; }
            if (searchBytes.Length == 0) { return -1; }
            if (srcBytes.Length < searchBytes.Length) { return -1; }
            byte[] srcReversed = srcBytes.Reverse().ToArray();
            byte[] searchBytesReversed = searchBytes.Reverse().ToArray();
            //扫描索引小于总长度-匹配数组（避免出现索引溢出）
            for (int j = startIndex; j < srcReversed.Length - searchBytesReversed.Length; j++)
            {
                //扫描数组第一个符合，缩小后续扫描范围
                if (srcReversed[j] == searchBytesReversed[0])
                {
                    //只有1长度的一致返回。
                    if (searchBytesReversed.Length == 1)
                    {
                        return j;
                    }
                    //开始扫描相符的区域
                    bool find = true;
                    for (int i = 1; i < searchBytesReversed.Length; i++)
                    {
                        if (srcReversed[j + i] != searchBytesReversed[i])
                        {
                            find = false;
                            break;
                        }
                    }
                    //除第一个字符外，后续完全匹配即算匹配成功。
                    if (find)
                    {
                        return srcBytes.Length - j - searchBytes.Length;
                    }
                }
            }
            return -1;
        }

        public static string[] Split(string input, string pattern, bool IgnoreCase = true)
        {
            if (IgnoreCase)
                return System.Text.RegularExpressions.Regex.Split(input, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return System.Text.RegularExpressions.Regex.Split(input, pattern);
        }
    }
    /// <summary>
    /// Result of subCommLines; CommLines is empty when no delimiter was found.
    /// </summary>
    class CommLinesSplit
    {
        public byte[] CommLines;
        public byte[] Surplus;
    }

    /// <summary>
    /// Adds the thread that delivers received messages to the IMsgHandler, and raises
    /// eventQuitLogin when the connection ends.
    /// </summary>
    class SocketHandler : Socket
    {
        IMsgHandler _msgAnalytic;
        protected IMsgBox _msgBox;

        /// <summary>
        /// 显示数据线程
        /// </summary>
        private Thread threadPushToView;

        /// <summary>
        /// 退出登录事件
        /// </summary>
        public event Action eventQuitLogin;

        public SocketHandler(string uri, int prot, IMsgHandler msgHandler, IMsgBox msgBox, string splitStr = "&sup;") : base(uri, prot, splitStr)
        {
            _msgAnalytic = msgHandler;
            _msgBox = msgBox;
            threadPushToView = new Thread(new ThreadStart(PushToViewThread))
            {
                IsBackground = true,
                Name = "push data to View"
            };
            threadPushToView.Start();
        }

        #region 线程处理
        void PushToViewThread()
        {
            // Polls every 50 ms and takes the oldest message under objPush. A heartbeat skips JSON
            // parsing and also skips the sleep, going straight to the next message.
            while (SocketNotClose)
            {
                string result = "";
                if (pushMsgs.Count > 0)
                {
                    lock (objPush)
                    {
                        result = pushMsgs.First();
                        pushMsgs.Remove(result);
                    }
                    if(result.EndsWith("heartbeat"))
                    {
                        PushToView(new SocketData() { data = "", title = "heartbeat" });
                        continue;
                    }
                    Console.WriteLine(DateTime.Now.ToString("hh-mm-ss") + result);
                    SocketData ret = Newtonsoft.Json.JsonConvert.DeserializeObject<SocketData>(result);
                    // A 200 code is passed to the handler, a 402 shows its message only when the
                    // title is login, and any unlisted code goes to the message box with the raw
                    // text.
                    switch (ret.code)
                    {
                        case 200: PushToView(ret); break;
                        case 202: QuitLogin(); break;//帐号在别处登录                                               
                        case 402: Expired(ret); break;//过期时间
                        default: _msgBox.Show(ret.msg, ret.title, result);break;
                    }
                }
                Thread.Sleep(50);
            }

        }
        #endregion

        void PushToView(SocketData result)
        {
            //线程池不会阻塞线程接收
            ThreadPool.QueueUserWorkItem(delegate {
                // Each message runs on a thread-pool thread, so two messages can be handled at the
                // same time and finish in either order. data is passed as its ToString text, or as
                // null when it is absent.
                _msgAnalytic.ReceiveAnalyticDataToView(result.data?.ToString(), result.title);});
        }
        void Expired(SocketData result)
        {
            if (result.title == "login")
                _msgBox.Show(result.msg);
        }
        /// <summary>
        /// Closes the socket before raising eventQuitLogin, so subscribers see a closed connection.
        /// </summary>
        protected override void QuitLogin()
        {
            base.QuitLogin();
            eventQuitLogin?.Invoke();
        }
    }
    /// <summary>
    /// Shape of each received message; data stays an untyped object until PushToView turns it into
    /// text.
    /// </summary>
    class SocketData
    {
        public string msg;
        public string title;
        public int code;
        public Object data;
    }
    /// <summary>
    /// Thrown by the constructor when the connection cannot be made.
    /// </summary>
    public class SockQuitException : Exception
    {

    }
}
