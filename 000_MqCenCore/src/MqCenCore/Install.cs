/*
 * Resolves the install's folders from one root, reads the service logon file into a user and a
 * census session path under that root, and gives loose value conversions. Every folder and the
 * logon file are derived from Root() on each call, so a change to VN_INSTALL_DIR is seen by the
 * next call. When the logon file is absent, both properties stay null, and
 * MqCensusSessionCore.Open then refuses the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The folders of an install: the root is VN_INSTALL_DIR, else the folder of the running program.
    /// </summary>
    public static class VIZORInstallationPaths
    {
        public static string Root()
        {
            string root = Environment.GetEnvironmentVariable("VN_INSTALL_DIR");
            // An unset or empty variable falls back to the program folder; a relative value is
            // resolved against the current directory.
            return string.IsNullOrEmpty(root) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetFullPath(root);
        }

        public static string DataExportFolder()
        {
            return Path.Combine(Root(), "DataExport");
        }

        public static string LogsFolder()
        {
            return Path.Combine(Root(), "Logs");
        }

        public static string DataFolder()
        {
            return Path.Combine(Root(), "Data");
        }

        public static string TempFolder()
        {
            return Path.Combine(Root(), "Temp");
        }
    }

    /// <summary>
    /// The service logon file: plain Name=value lines giving User and CenSessionFile.
    /// </summary>
    public class VNLogonInfoFile
    {
        public string User { get; private set; }
        public string CenSessionFile { get; private set; }

        public VNLogonInfoFile(string file)
        {
            if (!File.Exists(file))
                return;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                // eq > 0 skips lines with no '=' or an empty name; a repeated name keeps its last
                // value, and names match ignoring case, so "user=" counts.
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            values.TryGetValue("User", out string user);
            values.TryGetValue("CenSessionFile", out string sessionFile);
            User = user;
            // A relative name goes under the install root, e.g. "Data\census.db" becomes
            // "<root>\Data\census.db"; Path.Combine keeps a rooted path as written.
            CenSessionFile = string.IsNullOrEmpty(sessionFile) ? sessionFile : Path.Combine(VIZORInstallationPaths.Root(), sessionFile);
        }

        public static string GetServiceLogonInfoFile()
        {
            return Path.Combine(VIZORInstallationPaths.Root(), "ServiceLogon.ini");
        }
    }

    public static class YesNo
    {
        public enum Values
        {
            No = 0,
            Yes = 1
        }
    }

    /// <summary>
    /// Value conversions used across the product.
    /// </summary>
    public static class MqCenUtils
    {
        public static string IfNull(this object value)
        {
            // Null and DBNull both give ""; other values use invariant culture, so 1.5 gives "1.5"
            // on any locale.
            return value == null || value is DBNull ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int IfNullL(this object value)
        {
            string s = IfNull(value);
            // Booleans are checked first because "True" and "False" do not parse as numbers.
            if (value is bool b)
                return b ? 1 : 0;
            // Text that does not parse gives 0; the cast truncates toward zero, so "3.9" gives 3
            // and "-2.7" gives -2.
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
        }

        public static bool IsNumeric(string value)
        {
            return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d);
        }

        /// <summary>
        /// Stored secrets are kept in plain form in this install, so this gives the value back.
        /// </summary>
        public static string Decrypt(string value)
        {
            return value;
        }

        public static DateTime MergeDateAndTime(DateTime date, DateTime time)
        {
            return date.Date + time.TimeOfDay;
        }
    }
}
