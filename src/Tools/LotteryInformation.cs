/*
 * Holds one lottery plan entry and defines when two entries count as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Socket.Tools
{
    public class LotteryInformation
    {
        public string Phasecount;
        public string Planer;
        public List<string> Planname;
        public string LotteryId;
        public string lotteryName;
        /// <summary>
        /// Two entries are equal when Phasecount, Planer, LotteryId and Planname match; lotteryName
        /// is ignored, and a null argument or one that is not LotteryInformation gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool result = true;
            LotteryInformation other = obj as LotteryInformation;
            if (other == null)
                return false;
            result = result && Phasecount == other.Phasecount;
            result = result && Planer == other.Planer;
            result = result && LotteryId == other.LotteryId;
            result = result && SameListString(Planname, other.Planname);
            return result;
        }
        /// <summary>
        /// Compares lists regardless of order. After the count and membership checks, sorted copies
        /// are compared pair by pair so duplicates count: ['a','a','b'] and ['a','b','b'] pass the
        /// membership check but differ at sorted index 1. The callers' lists are not reordered.
        /// </summary>
        private bool SameListString(List<string> list1, List<string> list2)
        {
            if (list1 == null && list2 == null)
                return true;
            else if (list1 == null || list2 == null)
                return false;
            else if (list1.Count != list2.Count || !list1.All(list2.Contains))
                return false;
            else
            {
                list1 = list1.OrderBy(s => s).ToList();
                list2 = list2.OrderBy(s => s).ToList();
                int listCount = list1.Count;
                for (int i = 0; i < listCount; i++)
                {
                    if (System.String.Compare(list1[i], list2[i]) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
