/*
 * Appends a timestamped line to a per-day log file in an ActionExecLogs folder under the server
 * location, or under the assembly's folder when that location is empty.
 */
using System;
using System.IO;
using System.Reflection;
using MqCenX20;
using MqUtilsNET;

namespace MqHRITActionExec
{
    class MqLogToFile
    {
        private string mInstallPath = "";

        public MqLogToFile(IMqCenApp cenApp)
        {
            mInstallPath = cenApp.ServerLocation;
        }

        public void LogAction(string msg)
        {

            // Built from the unpadded day, month and year of the current date, so each day gets
            // its own file.
            string filename = string.Format(@"{0}_{1}_{2}.log", DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year);
            string content = "";

            string folder = mInstallPath;

            if (folder == "")
            {
                folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            folder = Path.Combine(folder, "ActionExecLogs");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);


            string fileName = Path.Combine(folder, filename);

            MqEventLog.LogInformation("Logging to file:" + filename, MqEventLog.EventLogLevel.Debug);

            // The whole file is read and rewritten with the new entry appended. Each entry starts
            // with a newline, so a new file begins with an empty line.
            if (File.Exists(fileName))
            {
                var fileStream = new StreamReader(fileName);
                content = fileStream.ReadToEnd();
                fileStream.Close();
            }

            content = content + Environment.NewLine + DateTime.Now + "   -   " + msg;

            File.WriteAllText(fileName, content);
        }
    }
}
