using System;
using System.Collections.Generic;
using System.Linq;

namespace net.syreRa.Models.FilterCondition
{
    /// <summary>
    /// 查询条件项
    /// </summary>
    public class ConditionItem
    {
        /// <summary>
        /// 字符及数字支持符号列表
        /// </summary>
        public static Dictionary<string, string> OperatorList = new()
        {
            {"=","等于"},
            {"!=","不等于"},
            {">","大于"},
            {"<","小于"},
            {">=","不小于"},
            {"<=","不大于"},
            {"()","包含"},
            {"!()","不包含"},
            {"{}","属于"},
            {"!{}","不属于"},
            {"1","真"},
            {"0","假"},
            {"any","之一"},
            {"all","全"},
        };

        /// <summary>
        /// 嵌套条件列表
        /// <list type="number">
        /// <item>level=0 只有与Or，且不可为计算符号; </item>
        /// <item>level=na 为组合查询</item>
        /// </list>
        /// </summary>
        public List<ConditionItem> Conditions { get; set; }
        /// <summary>
        /// 目标属性名
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// 数值范围
        /// </summary>
        public ConditionRange Range { get; set; }

        /// <summary>
        /// 唯一标识Id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 操作符
        /// <para>可用值 : <see cref="OperatorList"/></para>
        /// </summary>
        public string Operator { get; set; }

        /// <summary>
        /// 待比较内容
        /// </summary>
        public dynamic Result { get; set; }


        /// <summary>
        /// 是否有效
        /// </summary>
        /// <param name="level">层级</param>
        /// <returns></returns>
        public bool IsValid(int level = 0)
        {
            if (level == 0)
            {
                if (Conditions == null || Conditions.Count < 1 || !Conditions.All(cc => cc.IsValid(level + 1))) return false;
            }
            if (level > 0 && (Operator == null || !OperatorList.ContainsKey(Operator))) return false;
            if (level > 0 && string.IsNullOrWhiteSpace(Field)) return false;
            if (level > 0 && Result == null) return false;
            return true;
        }
    }
}
