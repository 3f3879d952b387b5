/*
 * Adds two currency amounts, or multiplies an amount by an integer quantity, parsing and
 * formatting both in the culture named by the 'L' query value. Empty amounts count as zero. Any
 * parse or culture error is logged, and the answer is then the string "0".
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using VNDBUtils;

namespace ServiceCensusCore.Controllers
{
	public class VNMathCalcController : Controller
	{
		[AllowAnonymous]
		public string APlusB_Curr()
		{
			try
			{
				decimal val1 = 0;
				decimal val2 = 0;

				string val1Str = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
				string val2Str = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
				string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

				MqEventLog.LogInformation("APlusB_Curr: val1=" + val1Str + "; val2=" + val2Str + "; locale=" + locale);

				// An empty 'L' gives the invariant culture; an unknown culture name throws, so the
				// method returns "0".
				CultureInfo culture = new CultureInfo(locale);
				MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + culture.DisplayName);

				if (val1Str != "")
				{
					// NumberStyles.Currency accepts the culture's currency symbol, group
					// separators and parentheses; for example '$1,234.50' in en-US parses to
					// 1234.50.
					val1 = Decimal.Parse(val1Str, NumberStyles.Currency, culture);
				}

				if (val2Str != "")
				{
					val2 = Decimal.Parse(val2Str, NumberStyles.Currency, culture);
				}

				Decimal retVal = val1 + val2;
				MqEventLog.LogInformation("APlusB_Curr returning " + retVal.ToString(culture));

				// Formatted in the same culture but without a currency symbol; for example 1234.50
				// plus 10 gives '1244.50' in en-US.
				return retVal.ToString(culture);
			}
			catch (System.Exception er)
			{
				MqEventLog.LogError(er);
				return "0";
			}
		}

		[AllowAnonymous]
		public string ATimesB_Curr()
		{
			try
			{
				decimal valA = 0;
				int qtyB = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
				string valAStr = MqCenUtils.IfNull(Request.QueryString.Get("V"));
				string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

				MqEventLog.LogInformation("ATimesB_Curr: qty=" + qtyB + "; val=" + valAStr + "; locale=" + locale);

				CultureInfo culture = new CultureInfo(locale);
				MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + culture.DisplayName);

				if (valAStr != "")
				{
					valA = Decimal.Parse(valAStr, NumberStyles.Currency, culture);
				}

				// The int quantity is widened to decimal, so 3 times '2.50' gives 7.50 with no
				// rounding.
				Decimal retVal = qtyB * valA;
				MqEventLog.LogInformation("ATimesB_Curr returning " + retVal.ToString(culture));

				return retVal.ToString(culture);
			}
			catch (System.Exception er)
			{
				MqEventLog.LogError(er);
				return "0";
			}
		}
	}
}
