using System.Collections.Generic;

namespace Socket.DataPackRecive
{
    /// <summary>
    /// 广告信息
    /// </summary>
    public class StartAdvertising
    {
        /// <summary>
        /// 广告图片地址
        /// </summary>
        public string imgpath;

        /// <summary>
        /// 广告链接
        /// </summary>
        public string url;

        /// <summary>
        /// QQ
        /// </summary>
        public string qq;

        /// <summary>
        /// QQ集合
        /// </summary>
        public List<string> qq2;
    }

    /// <summary>
    /// 充值超链接
    /// </summary>
    public class RechargeLinkList
    {
        /// <summary>
        /// 链接
        /// </summary>
        public string url;

        /// <summary>
        /// 显示内容
        /// </summary>
        public string title;
    }

}
