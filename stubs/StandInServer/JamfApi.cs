// Stands in for the users part of the JAMF Pro API (Classic API, JSON form).
//   POST api/v1/auth/token           HTTP Basic username:password -> {"token":"...","expires":"<UTC ISO time>"} (30 min)
//   GET  JSSResource/users           -> {"users":[{"id":1,"name":"jdoe"},...]}
//   GET  JSSResource/users/id/{id}   -> {"user":{...the full record from jamf/users.json...}}
//   GET  JSSResource/users/name/{name}  (same)
// Each GET takes HTTP Basic (a user in credentials.json "jamf"."users") or "Bearer <token>"; else 401.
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
            Server.Add("jamf", "POST", "api/v1/auth/token", Token);
            Server.Add("jamf", "GET", "JSSResource/users", c => { if (Authorized(c)) c.Json(200, new JObject { ["users"] = new JArray(Server.List("jamf/users.json").Select(u => new JObject { ["id"] = u["id"], ["name"] = u["name"] })) }); });
            Server.Add("jamf", "GET", "JSSResource/users/(id|name)/([^/]+)", User);
        }

        static bool UserOk(string[] basic) =>
            basic != null && Server.Creds("jamf", "users").Any(u => (string)u["username"] == basic[0] && (string)u["password"] == basic[1]);

        static void Token(Call c)
        {
            if (!UserOk(c.Basic()))
                c.Json(401, new JObject { ["httpStatus"] = 401, ["errors"] = new JArray() });
            else
                c.Json(200, new JObject { ["token"] = Server.Issue("jamf", 1800), ["expires"] = DateTime.UtcNow.AddSeconds(1800).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
        }

        static bool Authorized(Call c)
        {
            if (UserOk(c.Basic()) || Server.TokenOk("jamf", c.Bearer()))
                return true;
            c.Json(401, new JObject { ["httpStatus"] = 401, ["errors"] = new JArray(new JObject { ["code"] = "INVALID_CREDENTIALS" }) });
            return false;
        }

        static void User(Call c)
        {
            if (!Authorized(c))
                return;
            string key = c.Route.Groups[1].Value.ToLower(), value = Uri.UnescapeDataString(c.Route.Groups[2].Value);
            JToken user = Server.List("jamf/users.json").FirstOrDefault(u => string.Equals((string)u[key], value, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                c.Json(404, new JObject { ["error"] = "The server has not found anything matching the request URI" });
            else
                c.Json(200, new JObject { ["user"] = user });
        }
    }
}
