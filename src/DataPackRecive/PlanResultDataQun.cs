using System.Collections.Generic;

namespace Socket.DataPackRecive
{
    /// <summary>
    /// 开奖后计划更新推送
    /// </summary>
    public class PlanUpdatePush
    {
        /// <summary>
        /// 彩种编号
        /// </summary>
        public string lid;
    }

    /// <summary>
    /// QQ群推送的计划结果
    /// </summary>
    public class PlanResultDataQun
    {
        public string lid;
        public string planer;

        /// <summary>
        /// 下一期期号
        /// </summary>
        public string num;

        /// <summary>
        /// 下一期计划号码
        /// </summary>
        public string number;

        /// <summary>
        /// 历史计划
        /// </summary>
        public List<PlanResult> planDatas;
    }

    /// <summary>
    /// 下一期计划
    /// </summary>
    public class nextPlan
    {
        public string num;
        public string number;
    }

    /// <summary>
    /// 一期计划和开奖号码
    /// </summary>
    public class PlanResult
    {
        public string num;
        public string number;
        public string opencode;
    }
}
