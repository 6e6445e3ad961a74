/*
 * Each request method serializes an anonymous object whose title field names the request and whose
 * other fields are the method's arguments, then passes the JSON text to the inherited Send. None
 * of them returns a value. The constructor only forwards its arguments to SocketHandler, including
 * the IMsgHandler and the splitStr that defaults to "&sup;".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Socket.SocketBase
{
    /// <summary>
    /// 向服务器发送请求，每个请求一个方法
    /// </summary>
    class MsgServer : SocketHandler
    {
        public MsgServer(string uri, int prot, IMsgHandler msgHandler, IMsgBox msgBox, string splitStr = "&sup;") : base(uri, prot, msgHandler, msgBox, splitStr)
        {
        }

        /// <summary>
        /// Anonymous-type member names become the JSON keys, so login("a", "b", "x") sends
        /// {"title":"login","username":"a","password":"b","softId":"x"}; renaming a parameter here
        /// changes the field the server receives.
        /// </summary>
        public void login(string username, string password, string softId) => Send(JsonConvert.SerializeObject(new { title = "login", username, password, softId }));

        public void membertime() => Send(JsonConvert.SerializeObject(new { title = "membertime" }));

        public void PostAdminQun() => Send(JsonConvert.SerializeObject(new { title = "postAdminQun" }));

        public void foundQunList() => Send(JsonConvert.SerializeObject(new { title = "foundQunList" }));

        public void batchDelete(string user_id) => Send(JsonConvert.SerializeObject(new { title = "batchDelete", user_id }));

        public void managementOnline(string user_id, string flag) => Send(JsonConvert.SerializeObject(new { title = "managementOnline", user_id, flag }));

        public void exchangeQun(string mealid) => Send(JsonConvert.SerializeObject(new { title = "exchangeQun", mealid }));

        public void newReg(string regUsername, string password, string repassword, string expire_time, string power) => Send(JsonConvert.SerializeObject(new { title = "newReg", regUsername, password, repassword, expire_time, power }));

        public void updateProclamation(string notice) => Send(JsonConvert.SerializeObject(new { title = "updateProclamation", notice }));

        public void editPermissions(string user_id, string power, string time) => Send(JsonConvert.SerializeObject(new { title = "editPermissions", user_id, power, time }));

        public void SelectScoreEx() => Send(JsonConvert.SerializeObject(new { title = "selectScoreEx" }));

        public void rechargeCode(string text, string QQ) => Send(JsonConvert.SerializeObject(new { title = "rechargeCode", text, QQ }));

        /// <summary>
        /// Every value here is sent as a string, phasecount included, e.g. "phasecount":"3".
        /// </summary>
        public void GetPlanResultForQQ(string phasecount, string planer, string planname, string lid) => Send(JsonConvert.SerializeObject(new { title = "GetPlanResultForQQ", phasecount, planer, planname, lid }));

        /// <summary>
        /// The list is written as a JSON array of numbers, so [1, 2] gives "lids":[1,2], whereas
        /// the other requests send only strings.
        /// </summary>
        public void addLidListToQQPush(List<int> lids) => Send(JsonConvert.SerializeObject(new { title = "addLidListToQQPush", lids }));
    }
}
