/*
 * Adds group administration, a membership score and the push of lottery plan results to QQ groups
 * on top of the base message handler. The public methods only forward requests to _server. Replies
 * come back through ReceiveAnalyticDataToView, which routes each title to a Receive method. Those
 * methods update shared state such as adminQun, Score, NoQun and Power, and raise events for the
 * view. Most admin actions are confirmed by requesting the admin group again, so views see the
 * change through EventAdminQunUpdate. QQLotteryList starts empty, so plan pushes and QQ results
 * can only be matched after GetQQLotteryPlans has set it.
 */
using Socket.DataPackRecive;
using Socket.SocketBase;
using Socket.Tools;
using System;
using System.Collections.Generic;

namespace Socket.MsgHandler
{
    public class CaiShenMsgHanler : HaoYunLaiMsgHandler
    {
        /// <summary>
        /// Filled from the login reply and replaced on each login.
        /// </summary>
        public List<Power> PowerList;
        public event Action EventScoreRef;
        private int _score;

        public PostAdminQun GetAdminQun => adminQun;
        /// <summary>
        /// Setting Score always raises EventScoreRef, even when the value is unchanged, so handlers
        /// refresh on every membertime reply.
        /// </summary>
        public int Score { get => _score; set { _score = value; EventScoreRef?.Invoke(); } }
        public event Action<List<FoundQunList>> EventGroupItemsLoadComPletion;
        public event Action EventAdminQunUpdate;
        /// <summary>
        /// Holds the QQ push targets set by GetQQLotteryPlans; plan update pushes look entries up
        /// here by lottery id.
        /// </summary>
        List<LotteryInformation> QQLotteryList = new List<LotteryInformation>();
        public CaiShenMsgHanler(string uri, int prot, string softId, IMsgBox msgBox, string splitStr = "&sup;") : base(uri, prot, softId, msgBox, splitStr)
        {
        }
        public override void ReceiveAnalyticDataToView(string data, string title)
        {
            // Titles not listed here fall through to the base handler, and addLidList replies are
            // ignored. The getPlanResultQqGroup data is parsed here before its handler is called.
            switch (title)
            {
                case "postAdminQun": ReceivePostAdminQun(data); break;
                case "membertime": ReceiveMembertime(data); break;
                case "foundQunList": ReceiveFoundQunList(data); break;
                case "batchDelete": ReceiveBatchDelete(data); break;
                case "managementOnline": ReceiveManagementOnline(data); break;
                case "exchangeQun": ReceiveExChangeQun(); break;
                case "newReg": ReceiveNewReg(data); break;
                case "updateProclamation": ReceiveUpdateProclamation(data); break;
                case "editPermissions": ReceiveEditPermissions(data); break;
                case "selectScoreEx": ReceiveSelectScoreEx(data); break;
                case "getPlanResultQqGroup": ReceiveGetPlanResultQqGroup(this.Json<PlanResultDataQun>(data)); break;
                case "addLidList": break;
                default: base.ReceiveAnalyticDataToView(data, title); break;
            }
        }

        /// <summary>
        /// Asks for the admin group and the membership time before the base login handling runs;
        /// their replies arrive later through ReceiveAnalyticDataToView.
        /// </summary>
        protected override void LoginSuccessful()
        {
            GetPostAdminQun();
            _server.membertime();
            base.LoginSuccessful();
        }

        public void GetPostAdminQun()
        {
            _server.PostAdminQun();
        }

        public void FoundQunList()
        {
            _server.foundQunList();
        }

        public void BatchDelete(string user_id)
        {
            _server.batchDelete(user_id);
        }

        public void managementOnline(string user_id, string flag)
        {
            _server.managementOnline(user_id, flag);
        }
        /// <summary>
        /// Sends up to two updates in one call, flag1 for the first user and flag2 for the second,
        /// and skips any id that is null or empty, so passing only one id sends one request.
        /// </summary>
        public void managementOnline(string noPowerUser_id, string hasPowerUser_id, string flag1 = "1", string flag2 = "0")
        {
            if (!string.IsNullOrEmpty(noPowerUser_id))
                _server.managementOnline(noPowerUser_id, flag1);
            if(!string.IsNullOrEmpty(hasPowerUser_id))
                _server.managementOnline(hasPowerUser_id, flag2);
        }

        public void exchangeQun(string mealid)
        {
            _server.exchangeQun(mealid);
        }

        public void newReg(string regUsername, string password, string repassword, string expire_time, string power)
        {
            _server.newReg(regUsername, password, repassword, expire_time, power);
        }
        /// <summary>
        /// Kept until the server confirms the proclamation update, then copied into adminQun by
        /// ReceiveUpdateProclamation.
        /// </summary>
        string notice;
        public void updateProclamation(string notice)
        {
            _server.updateProclamation(notice);
            this.notice = notice;
        }

        public void EditPermissions(string user_id, string power, string time)
        {
            _server.editPermissions(user_id, power, time);
        }

        public void SelectScoreEx() => _server.SelectScoreEx();

        public void rechargeCode(string text, string QQ)
        {
            _server.rechargeCode(text, QQ);
        }

        /// <summary>
        /// Replaces the push list, tells the server which lottery ids to push, then asks for the
        /// current plan result of each entry with Planname sent as a JSON array string. An empty
        /// list sends an empty id list and no result requests.
        /// </summary>
        public void GetQQLotteryPlans(List<LotteryInformation> list)
        {
            QQLotteryList = list;
            addLidListToQQPush();
            if (QQLotteryList.Count != 0)
            {
                QQLotteryList.ForEach(i =>
                {
                    _server.GetPlanResultForQQ(i.Phasecount, i.Planer, Newtonsoft.Json.JsonConvert.SerializeObject(i.Planname), i.LotteryId);
                });
            }
        }
        public void EndQQpush()
        {
            addLidListToQQPush(true);
        }
        /// <summary>
        /// With end set, an empty id list is sent. Otherwise every LotteryId goes through
        /// int.Parse, which throws FormatException on a non-numeric id before anything is sent.
        /// Duplicate ids are sent as given.
        /// </summary>
        private void addLidListToQQPush(bool end = false)
        {
            List<int> lids = new List<int>();
            if (end)
            {
                _server.addLidListToQQPush(lids);
            }
            else
            {
                QQLotteryList.ForEach(i =>
                {
                    lids.Add(int.Parse(i.LotteryId));

                });
                _server.addLidListToQQPush(lids);
            }
        }
        #region 处理接收数据
        /// <summary>
        /// NoQun is the inverse of the reply's qun flag; the base handling runs only after these
        /// fields are set.
        /// </summary>
        protected override void ReceiveLogin(string data)
        {
            Login301 result = this.Json<Login301>(data);
            PowerList = result.powerList;
            Power = result.power;
            NoQun = !result.qun;
            base.ReceiveLogin(data);
        }
        protected override void ReceiveMembertime(string data)
        {
            Membertime result = this.Json<Membertime>(data);
            Score = result.score;
            base.ReceiveMembertime(data);
        }
        public int? Power = null;
        PostAdminQun adminQun = null;
        /// <summary>
        /// Set to false, with the exception text kept in NowPostAdminQunMesg, when parsing or an
        /// event handler in ReceivePostAdminQun throws.
        /// </summary>
        public bool hasPostAdminQun = true;
        public string NowPostAdminQunMesg="";
        public bool NoQun =true;
        private void ReceivePostAdminQun(string data)
        {
            try
            {
                // An empty object means there is no admin group: NoQun is set, adminQun keeps its
                // previous value and no event fires.
                if (data == "{}")
                {
                    NoQun = true;
                    return;
                }
                NoQun = false;
                adminQun = this.Json<PostAdminQun>(data);
                EventAdminQunUpdate?.Invoke();
                hasPostAdminQun = true;
                // Works once: ReceiveExChangeQun attaches the handler, it raises eventExChangeQun
                // after the next successful reload, and then it is removed.
                _eventExChangeQunToPostAdminQun?.Invoke();
                _eventExChangeQunToPostAdminQun -= PushChangeQunMsgToView;
            }
            catch(Exception e)
            {
                hasPostAdminQun = false;
                NowPostAdminQunMesg = e.ToString();
            }
        }

        private void ReceiveFoundQunList(string data)
        {
            List<FoundQunList> list = this.Json<List<FoundQunList>>(data);
            EventGroupItemsLoadComPletion?.Invoke(list);
        }

        /// <summary>
        /// Batch delete and online management both confirm by reloading the admin group, so the
        /// view picks up the change through EventAdminQunUpdate.
        /// </summary>
        private void ReceiveBatchDelete(string data)
        {
            _msgbox.Show("更新成功！");
            GetPostAdminQun();
        }

        private void ReceiveManagementOnline(string data)
        {
            _msgbox.Show("更新成功！");
            GetPostAdminQun();
        }

        /// <summary>
        /// Reloads the group and the time left, then attaches the one-time handler so the next
        /// successful postAdminQun reply raises eventExChangeQun.
        /// </summary>
        private void ReceiveExChangeQun()
        {
            GetPostAdminQun();
            UserLeftTime();
            NoQun = false;
            _eventExChangeQunToPostAdminQun += PushChangeQunMsgToView;
        }
        event Action _eventExChangeQunToPostAdminQun;
        void PushChangeQunMsgToView()
        {
            eventExChangeQun?.Invoke();
        }
        private void ReceiveNewReg(string data)
        {
            _msgbox.Show("注册成功！");
        }

        /// <summary>
        /// adminQun must already hold a group from an earlier postAdminQun reply; the stored notice
        /// is applied locally instead of reloading the group.
        /// </summary>
        private void ReceiveUpdateProclamation(string data)
        {
            adminQun.statistics.qun_notice = notice;
            eventUpdateProclamation?.Invoke();
            _msgbox.Show("修改成功！");
        }

        private void ReceiveEditPermissions(string data)
        {
            GetPostAdminQun();
            _msgbox.Show("修改成功！");
        }

        private void ReceiveSelectScoreEx(string data)
        {
            List<selectScoreEx> list = this.Json<List<selectScoreEx>>(data);
            eventSelectScoreEx?.Invoke(list);
        }

        /// <summary>
        /// The base handler sees only pushes for the current lotteryId. Apart from that, every QQ
        /// entry with the pushed lid asks for a fresh plan result, so one push can update both the
        /// view and QQ groups.
        /// </summary>
        protected override void ReceivePlanUpdatePush(string data)
        {
            PlanUpdatePush result = this.Json<PlanUpdatePush>(data);
            if (lotteryId == result.lid)
            {
                base.ReceivePlanUpdatePush(data);
            }
            var pushedLotteries = QQLotteryList.FindAll(i => result.lid == i.LotteryId);
            if (pushedLotteries.Count != 0)
            {
                pushedLotteries.ForEach(i =>
                {
                    _server.GetPlanResultForQQ(i.Phasecount, i.Planer, Newtonsoft.Json.JsonConvert.SerializeObject(i.Planname), i.LotteryId);
                });
            }

        }
        /// <summary>
        /// Matches on both lid and planer. When nothing matches, List.Find returns null and the
        /// event still fires with a null lottery.
        /// </summary>
        private void ReceiveGetPlanResultQqGroup(PlanResultDataQun planData)
        {
            LotteryInformation lottery = QQLotteryList.Find(p => p.LotteryId == planData.lid && p.Planer == planData.planer);
            eventQQGroupPush?.Invoke(new nextPlan { num = planData.num, number = planData.number }, planData.planDatas, lottery);
        }

        public event Action<List<selectScoreEx>> eventSelectScoreEx;
        public event Action eventExChangeQun;
        public event Action eventUpdateProclamation;
        public event Action<nextPlan, List<PlanResult>, LotteryInformation> eventQQGroupPush;
        #endregion
    }
}
