/*
 * Sends account requests through a MsgServer it creates, and turns received payloads back into
 * events. The constructor hands itself to MsgServer as the IMsgHandler and relays MsgServer's
 * eventQuitLogin as EventQuitLogin. ReceiveAnalyticDataToView dispatches on the payload title to
 * virtual receivers, which deserialize the JSON with Json<T> and raise the matching event. Titles
 * it does not list are ignored, and subclasses can override it and the receivers to handle more.
 * Login adds the soft id given at construction to the login request.
 */
using Socket.DataPackRecive;
using Socket.SocketBase;
using Socket.Tools;
using System;

namespace Socket.MsgHandler
{
    /// <summary>
    /// 消息处理基类：登录、会员时间、计划更新推送和充值
    /// </summary>
    public class HaoYunLaiMsgHandler : IMsgHandler
    {
        private protected MsgServer _server;
        protected IMsgBox _msgbox;
        string softId;

        /// <summary>
        /// 当前显示的彩种编号
        /// </summary>
        public string lotteryId;

        public event Action EventLoginSuccessful;
        public event Action<string> EventLeftTime;
        public event Action<PlanUpdatePush> EventPlanUpdatePush;

        /// <summary>
        /// 帐号在别处登录，或与服务器的连接已断开
        /// </summary>
        public event Action EventQuitLogin;

        public HaoYunLaiMsgHandler(string uri, int prot, string softId, IMsgBox msgBox, string splitStr = "&sup;")
        {
            _msgbox = msgBox;
            this.softId = softId;
            _server = new MsgServer(uri, prot, this, msgBox, splitStr);
            _server.eventQuitLogin += () => EventQuitLogin?.Invoke();
        }

        protected T Json<T>(string data) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(data);

        public virtual void ReceiveAnalyticDataToView(string data, string title)
        {
            switch (title)
            {
                case "login": ReceiveLogin(data); break;
                case "membertime": ReceiveMembertime(data); break;
                case "planUpdatePush": ReceivePlanUpdatePush(data); break;
                // A recharge answer shows 充值成功！ and then requests member time again, so the new
                // remaining time comes back through ReceiveMembertime.
                case "rechargeCode": _msgbox.Show("充值成功！"); UserLeftTime(); break;
            }
        }

        public void Login(string username, string password)
        {
            _server.login(username, password, softId);
        }

        public void UserLeftTime()
        {
            _server.membertime();
        }

        protected virtual void ReceiveLogin(string data)
        {
            // This class never reads data here, so any login answer counts as success unless a
            // subclass overrides ReceiveLogin.
            LoginSuccessful();
        }

        protected virtual void LoginSuccessful()
        {
            EventLoginSuccessful?.Invoke();
        }

        protected virtual void ReceiveMembertime(string data)
        {
            Membertime result = Json<Membertime>(data);
            // The span is expire_time minus the local clock; per TimeToolsTests, 45 days 3 hours
            // shows as "1月15天3小时" and a time already passed shows as "已到期！".
            EventLeftTime?.Invoke(TimeTools.RemainingTimeShow(result.expire_time - DateTime.Now));
        }

        protected virtual void ReceivePlanUpdatePush(string data)
        {
            EventPlanUpdatePush?.Invoke(Json<PlanUpdatePush>(data));
        }
    }
}
