// Stands in for the product's own web API that VIZORWebAPIClient calls.
//   POST api/Service/ExecutePendingActions?service=SyncGGlService  -> {"Result":true,"Message":"..."}
//        Each call appends "<local time> ExecutePendingActions service=<service>" to DIR/webapi.log. No service: 400.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    static class WebApi
    {
        static readonly object LogLock = new object();

        public static void Register()
        {
            Server.Add("webapi", "POST", "api/Service/ExecutePendingActions", Execute);
        }

        static void Execute(Call c)
        {
            string service = c.Q("service");
            if (string.IsNullOrEmpty(service))
            {
                c.Json(400, new JObject { ["Result"] = false, ["Message"] = "service is required" });
                return;
            }
            lock (LogLock)
                File.AppendAllText(Path.Combine(Server.DataDir, "webapi.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ExecutePendingActions service=" + service + Environment.NewLine);
            c.Json(200, new JObject { ["Result"] = true, ["Message"] = "The call for " + service + " is recorded" });
        }
    }
}
