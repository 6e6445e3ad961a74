using System;
using System.Collections.Generic;

namespace Socket.DataPackRecive
{
    /// <summary>
    /// 管理的群
    /// </summary>
    public class PostAdminQun
    {
        /// <summary>
        /// 群信息
        /// </summary>
        public Statistics statistics;

        /// <summary>
        /// 群成员
        /// </summary>
        public List<QunUser> users;
    }

    /// <summary>
    /// 群信息
    /// </summary>
    public class Statistics
    {
        /// <summary>
        /// 群公告
        /// </summary>
        public string qun_notice;
    }

    /// <summary>
    /// 群成员
    /// </summary>
    public class QunUser
    {
        public string user_id;
        public string username;

        /// <summary>
        /// 权限编号
        /// </summary>
        public int power;

        /// <summary>
        /// 到期时间
        /// </summary>
        public DateTime expire_time;

        /// <summary>
        /// 是否在线，"1"或"0"
        /// </summary>
        public string online;
    }

    /// <summary>
    /// 可兑换的群套餐
    /// </summary>
    public class FoundQunList
    {
        public string mealid;
        public string name;

        /// <summary>
        /// 所需积分
        /// </summary>
        public int score;
    }

    /// <summary>
    /// 积分兑换记录
    /// </summary>
    public class selectScoreEx
    {
        public string name;
        public int score;
        public DateTime time;
    }
}
