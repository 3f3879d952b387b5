// Stands in for the users part of the JAMF Pro API (Classic API, JSON form).
//   GET  JSSResource/users           -> {"users":[{"id":1,"name":"jdoe"},...]}
//   GET  JSSResource/users/id/{id}   -> {"user":{...the full record from jamf/users.json...}}
// Each GET takes HTTP Basic (a user in credentials.json "jamf"."users"); else 401.
// Unknown user 404. Data: jamf/users.json, an array of user records with id and name.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    static class JamfApi
    {
        public static void Register()
        {
            Server.Add("jamf", "GET", "JSSResource/users", c => { if (Authorized(c)) c.Json(200, new JObject { ["users"] = new JArray(Server.List("jamf/users.json").Select(u => new JObject { ["id"] = u["id"], ["name"] = u["name"] })) }); });
            Server.Add("jamf", "GET", "JSSResource/users/id/([^/]+)", User);
        }

        static bool Authorized(Call c)
        {
            string[] basic = c.Basic();
            if (basic != null && Server.Creds("jamf", "users").Any(u => (string)u["username"] == basic[0] && (string)u["password"] == basic[1]))
                return true;
            c.Json(401, new JObject { ["httpStatus"] = 401, ["errors"] = new JArray(new JObject { ["code"] = "INVALID_CREDENTIALS" }) });
            return false;
        }

        static void User(Call c)
        {
            if (!Authorized(c))
                return;
            string value = Uri.UnescapeDataString(c.Route.Groups[1].Value);
            JToken user = Server.List("jamf/users.json").FirstOrDefault(u => string.Equals((string)u["id"], value, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                c.Json(404, new JObject { ["error"] = "The server has not found anything matching the request URI" });
            else
                c.Json(200, new JObject { ["user"] = user });
        }
    }
}
