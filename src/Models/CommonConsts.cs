/*
 * Holds shared constants: a Redis key name for the user id, a system user id, payment channel
 * codes with display labels, authorization policy names, and enums for payment channel, user type,
 * value type and sort order. WeekDays starts on Sunday, matching DayOfWeek, so
 * WeekDays[(int)date.DayOfWeek] gives that day's label.
 */
namespace net.syreRa.Models
{
    public static class CommonConsts
    {
        public const string REDISKEY_USERID = "UserId";

        public const string SystemUserId = "ThisIsSystemUser";


        /// <summary>
        /// 【支付宝】支付方式
        /// </summary>
        public const string PAYMENT_CHANNEL_ALIPAY = "AliPay";
        /// <summary>
        /// 【支付宝】支付方式
        /// </summary>
        public const string PAYMENT_CHANNEL_LABEL_ALIPAY = "支付宝";

        /// <summary>
        /// 【微信】支付方式
        /// </summary>
        public const string PAYMENT_CHANNEL_WECHAT = "WechatPay";
        /// <summary>
        /// 【微信】支付方式
        /// </summary>
        public const string PAYMENT_CHANNEL_LABEL_WECHAT = "微信";

        /// <summary>
        /// 【余额】支付方式
        /// </summary>
        public const string PAYMENT_CHANNEL_OFFLINE = "Funds";
        /// <summary>
        /// 【余额】支付方式
        /// </summary>
        public const string PAYMENT_CHANNEL_LABEL_OFFLINE = "余额";

        /// <summary>
        /// The member names equal the PAYMENT_CHANNEL_* code strings, so ToString() on a member
        /// yields the matching code; Funds is 0 and therefore the default.
        /// </summary>
        public enum PaymentChannel { Funds, AliPay, WechatPay }

        /// <summary>
        /// ADMIN is -1, which has all bits set, so it contains USER and BACKEND: (UserType.ADMIN
        /// &amp; UserType.BACKEND) == UserType.BACKEND. GUEST is 0, so HasFlag(GUEST) is true for
        /// every value.
        /// </summary>
        [Flags]
        public enum UserType
        {
            /// <summary>
            /// 匿名访问
            /// </summary>
            GUEST = 0,
            /// <summary>
            /// 普通用户
            /// </summary>
            USER = 1,
            /// <summary>
            /// 后台用户
            /// </summary>
            BACKEND = 2,
            /// <summary>
            /// 管理员
            /// </summary>
            ADMIN = -1,
        }



        /// <summary>
        /// Serves only as a holder for policy-name constants.
        /// </summary>
        public struct Policy
        {
            /// <summary>
            /// 后台登陆授权策略
            /// </summary>
            public const string Backend = "Backend";
            /// <summary>
            /// 系统授权策略
            /// </summary>
            public const string System = "SystemUser";
        }



        /// <summary>
        /// 轉換時指定該值的類型
        /// </summary>
        public enum ValueType { STRING, INT, DATETIME,DOUBLE }
        /// <summary>
        /// 数据顺序
        /// </summary>
        public enum SortDirection { ASC = 1, DESC = 2 }

        /// <summary>
        /// 周几的中文名称
        /// </summary>
        public static readonly string[] WeekDays = ["周日", "周一", "周二", "周三", "周四", "周五", "周六"];
    }
}
