// Stands in for a OneRoster v1.1 REST service, in the JSON shape the product's OneRosterImporter reads.
//   POST API/oauth/access_token/  HTTP Basic client_id:client_secret, form grant_type=client_credentials
//        -> {"access_token":"...","token_type":"bearer","expires_in":3600}; wrong client 401.
//   GET  ims/oneroster/v1p1/schools?limit=&offset=                      -> {"orgs":{"school":[...]}}
//   GET  ims/oneroster/v1p1/schools/{sourceId}/teachers?limit=&offset=  -> {"users":{"staff":[...]}}
//   GET  ims/oneroster/v1p1/schools/{sourceId}/students?limit=&offset=  -> {"users":{"student":[...]}}
// Bearer from the token call; else 401. limit defaults to 100; past the last page the list is empty
// ({"orgs":{"school":[]}}), as paging services answer. Data: oneroster/schools.json (orgs with sourceId) and
// oneroster/users.json (users with role "teacher"/"student" and orgs [{"sourceId"}]).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    static class OneRosterApi
    {
        public static void Register()
        {
            Server.Add("oneroster", "POST", "API/oauth/access_token", Token);
            Server.Add("oneroster", "GET", "ims/oneroster/v1p1/schools", Schools);
            Server.Add("oneroster", "GET", "ims/oneroster/v1p1/schools/([^/]+)/(teachers|students)", Users);
        }

        static void Token(Call c)
        {
            if (!Server.ClientOk("oneroster", c.Basic()))
                c.Json(401, new JObject { ["error"] = "invalid_client" });
            else if (!c.Form().TryGetValue("grant_type", out string g) || g != "client_credentials")
                c.Json(400, new JObject { ["error"] = "unsupported_grant_type" });
            else
                c.Json(200, new JObject { ["access_token"] = Server.Issue("oneroster", 3600), ["token_type"] = "bearer", ["expires_in"] = 3600 });
        }

        static bool Authorized(Call c)
        {
            if (Server.TokenOk("oneroster", c.Bearer()))
                return true;
            c.Json(401, new JObject { ["imsx_codeMajor"] = "failure", ["imsx_severity"] = "error", ["imsx_description"] = "unauthorized" });
            return false;
        }

        static JObject Page(Call c, List<JToken> all, string key)
        {
            var page = all.Skip(c.QInt("offset", 0, 0)).Take(c.QInt("limit", 100, 1)).ToList();
            return new JObject { [key] = new JArray(page) };
        }

        static void Schools(Call c)
        {
            if (Authorized(c))
                c.Json(200, new JObject { ["orgs"] = Page(c, Server.List("oneroster/schools.json"), "school") });
        }

        static void Users(Call c)
        {
            if (!Authorized(c))
                return;
            string school = c.Route.Groups[1].Value;
            bool teachers = c.Route.Groups[2].Value.ToLower() == "teachers";
            if (!Server.List("oneroster/schools.json").Any(s => (string)s["sourceId"] == school))
            {
                c.Json(404, new JObject { ["imsx_codeMajor"] = "failure", ["imsx_description"] = "unknown school " + school });
                return;
            }
            var users = Server.List("oneroster/users.json").Where(u => (string)u["role"] == (teachers ? "teacher" : "student")
                && (u["orgs"] as JArray ?? new JArray()).Any(o => (string)o["sourceId"] == school)).ToList();
            c.Json(200, new JObject { ["users"] = Page(c, users, teachers ? "staff" : "student") });
        }
    }
}
