using System;
using System.Collections.Generic;

namespace Socket.DataPackRecive
{
    /// <summary>
    /// 登录结果
    /// </summary>
    public class Login301
    {
        /// <summary>
        /// 可分配的权限
        /// </summary>
        public List<Power> powerList;

        /// <summary>
        /// 自己的权限
        /// </summary>
        public int? power;

        /// <summary>
        /// 是否拥有群
        /// </summary>
        public bool qun;
    }

    /// <summary>
    /// 权限
    /// </summary>
    public class Power
    {
        /// <summary>
        /// 权限编号
        /// </summary>
        public int id;

        /// <summary>
        /// 权限名称
        /// </summary>
        public string name;
    }

    /// <summary>
    /// 会员时间
    /// </summary>
    public class Membertime
    {
        /// <summary>
        /// 积分
        /// </summary>
        public int score;

        /// <summary>
        /// 到期时间
        /// </summary>
        public DateTime expire_time;
    }
}
