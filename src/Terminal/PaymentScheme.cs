/*
 * Holds one billing scheme: durations in minutes, amounts in cents, a charge window given as two
 * time strings, and the card and booking prices. GetCurrentPaymentScheme fetches a scheme by ID
 * through Monitor.Monitor.localDBOper. It maps the first returned row into a new instance by
 * column position. It returns that instance, or null when there is no reader, no row or any error.
 * The constructors only set fields and do no lookup. The static ins field is a shared instance
 * slot for callers.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Terminal
{
    public class PaymentScheme
    {
        /// <summary>
        /// PaymentScheme的实例对象
        /// </summary>
        public static PaymentScheme ins;

        /// <summary>
        /// 计费策略ID
        /// </summary>
        public int paymentSchemeID;

        /// <summary>
        /// 计费类型(2：阶梯计费，3：间隔计费)
        /// </summary>
        public int schemeType;

        /// <summary>
        /// 免费时长(单位：分钟)
        /// </summary>
        public int freeTime;

        /// <summary>
        /// 首段时间(单位：分钟)
        /// </summary>
        public int firstChargeTime;

        /// <summary>
        /// 首段时间的费用(单位：分)
        /// </summary>
        public int firstCharge;

        /// <summary>
        /// 间隔时长(阶梯计费中，为每段计费的时间长度//单位：分钟)(间隔计费中，为一个间隔的长度//单位：分钟)
        /// </summary>
        public int chargeInterval;

        /// <summary>
        /// 间隔周期的费用(单位：分)，也是阶梯计费的每段费用
        /// </summary>
        public int intervalCharge;

        /// <summary>
        /// 上限(单位：分)(间隔计费中，代表每日收费上限)
        /// </summary>
        public int upperBound;

        /// <summary>
        /// 当日每次的计费金额(单位：分)
        /// </summary>
        public int eachCharge;

        /// <summary>
        /// 过夜计费(单位：分)
        /// </summary>
        public int overnightCharge;

        /// <summary>
        /// 计费起始时间：遵循HH:mm:ss格式，如：8:30:00 、10:45:45、19:10:00等
        /// </summary>
        public String startChargeTime;

        /// <summary>
        /// 计费终止时间：遵循HH:mm:ss格式，如：8:30:00 、10:45:45、19:10:00等
		/// 计费起始时间与截止时间定义了计费时间段，若上车时刻不在此时间段内，则视为过夜，但乘车还费后仍然有效。
        /// </summary>
        public String endChargeTime;

        /// <summary>
        /// 计费状态：0 计时器有效，按标准计费； 1计时器过期，按过夜计费
        /// </summary>
        public int chargeStandard;

        /// <summary>
        /// 月卡费用
        /// </summary>
        public int monthCardCharge;

        /// <summary>
        /// 季卡费用
        /// </summary>
        public int seasonCardCharge;

        /// <summary>
        /// 半年卡费用
        /// </summary>
        public int halfYearCardCharge;

        /// <summary>
        /// 年卡费用
        /// </summary>
        public int yearCardCharge;

        /// <summary>
        /// 预约固定费用
        /// </summary>
        public int bookCharge;

        /// <summary>
        /// 构造函数
        /// </summary>
        public PaymentScheme()
        {
            // Produces an empty scheme: every numeric setting is 0 and both time strings are empty
            // rather than null.
            paymentSchemeID = 0;      
            schemeType = 0;
            freeTime = 0;
            firstChargeTime = 0;
            firstCharge = 0;
            chargeInterval = 0;
            upperBound = 0;
            eachCharge = 0;
            overnightCharge = 0;
            startChargeTime = "";
            endChargeTime = "";
            chargeStandard = 0;
            monthCardCharge = 0;
            seasonCardCharge = 0;
            halfYearCardCharge = 0;
            yearCardCharge = 0;
            bookCharge = 0;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public PaymentScheme(int pID, int type, int freeTime, int firstChargeTime, int firstCharge, int chargeInterval, int intervalCharge, int upperBound, int eachCharge, int overnightCharge,
                string startChargeTime, string endChargeTime, int chargeStandard, int monthCardCharge, int seasonCardCharge, int halfYearCardCharge, int yearCardCharge, int bookCharge)
        {
            // The parameters follow the same order as the table columns read by
            // GetCurrentPaymentScheme, so a row can be passed through position by position.
            this.paymentSchemeID = pID;
            this.schemeType = type;
            this.freeTime = freeTime;
            this.firstChargeTime = firstChargeTime;
            this.firstCharge = firstCharge;
            this.chargeInterval = chargeInterval;
            this.intervalCharge = intervalCharge;
            this.upperBound = upperBound;
            this.eachCharge = eachCharge;
            this.overnightCharge = overnightCharge;
            this.startChargeTime = startChargeTime;
            this.endChargeTime = endChargeTime;
            this.chargeStandard = chargeStandard;
            this.monthCardCharge = monthCardCharge;
            this.seasonCardCharge = seasonCardCharge;
            this.halfYearCardCharge = halfYearCardCharge;
            this.yearCardCharge = yearCardCharge;
            this.bookCharge = bookCharge;
        }

        /// <summary>
        /// 获取当前的计费策略
        /// </summary>
        /// <returns></returns>
        public static PaymentScheme GetCurrentPaymentScheme(int index)
        {
            // The ID is an int, so the text is plain digits, e.g. index 3 gives "select * from
            // paymentScheme where paymentSchemeID = 3;".
            String sql = "select * from paymentScheme where paymentSchemeID = " + index + ";";
            Object[] values = null;
            PaymentScheme curScheme = null;
            MySql.Data.MySqlClient.MySqlDataReader reader = null;
            try
            {
                // If Query returns null, nothing is read or closed and the method returns null.
                reader = Monitor.Monitor.localDBOper.Query(sql);
                if (reader != null)
                {
                    // Only the first row is used; if no scheme has that ID, curScheme stays null
                    // and null is returned.
                    if (reader.Read())
                    {
                        curScheme = new PaymentScheme();
                        // The mapping below reads columns 1 to 17 by position, so the table must
                        // keep that column order with at least 18 columns. Column 0 is not read.
                        values = new Object[reader.FieldCount];
                        reader.GetValues(values);
                        // The ID comes from the argument rather than from column 0.
                        curScheme.paymentSchemeID = index;
                        // Unboxing needs the exact boxed type, so this only works if the column
                        // arrives as uint; the outer cast then turns it into int. A plain (int)
                        // here would throw InvalidCastException.
                        curScheme.schemeType = (int)(uint)values[1];
                        // Each cast needs the column boxed as Int32. A NULL column arrives as
                        // DBNull, and any type mismatch throws; control then goes to the catch and
                        // the method returns null.
                        curScheme.freeTime = (int)values[2];
                        curScheme.firstChargeTime = (int)values[3];
                        curScheme.firstCharge = (int)values[4];
                        curScheme.chargeInterval = (int)values[5];
                        curScheme.intervalCharge = (int)values[6];
                        curScheme.upperBound = (int)values[7];
                        curScheme.eachCharge = (int)values[8];
                        curScheme.overnightCharge = (int)values[9];
                        // A NULL time column would fail this string cast in the same way.
                        curScheme.startChargeTime = (String)values[10];
                        curScheme.endChargeTime = (String)values[11];

                        curScheme.chargeStandard = (int)values[12];

                        curScheme.monthCardCharge = (int)values[13];
                        curScheme.seasonCardCharge = (int)values[14];
                        curScheme.halfYearCardCharge = (int)values[15];
                        curScheme.yearCardCharge = (int)values[16];
                        curScheme.bookCharge = (int)values[17];
                    }
                }
                // An exception skips this block; the catch closes the reader then.
                if(reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
            catch(Exception ex)
            {
                // The failure is only written to the console; the caller sees nothing but the null
                // result.
                Console.WriteLine("读取本地计费策略，" + ex.Message);
                reader?.Close();
                // Drops any partly filled object, so a failed read never returns a scheme with
                // some fields still at their defaults.
                curScheme = null;
            }          


            // Null means no scheme was loaded, so callers must check before using the fields.
            return curScheme;
        }
    }
}
