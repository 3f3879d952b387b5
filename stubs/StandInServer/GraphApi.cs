// Stands in for Microsoft Graph (users and devices) and the Microsoft login token endpoint that issues its tokens.
//   GET  v1.0/users, v1.0/devices  Authorization: Bearer <token>; $top (default graph/settings.json "page_size", else 100)
//        -> {"@odata.context":"..","value":[...],"@odata.nextLink":"http://127.0.0.1:P/v1.0/users?$top=2&$skiptoken=2"}
//        (nextLink absolute, only while more remain); bad token 401 {"error":{"code":"InvalidAuthenticationToken",..}}.
//   POST {tenant}/oauth2/v2.0/token  form grant_type=refresh_token, refresh_token, client_id, client_secret, scope
//        -> {"token_type":"Bearer","scope":"..","expires_in":3600,"ext_expires_in":3600,"access_token":"..","refresh_token":".."}
//        The new access token is then accepted here; the new refresh token too (old ones stay valid).
//        Unknown client, wrong tenant or secret: 400 {"error":"invalid_client"}; unknown refresh token: 400 {"error":"invalid_grant"}.
// Tokens: credentials.json "graph"."tokens" and those issued here; "oauth2"."clients" [{tenant, client_id, client_secret, refresh_tokens}].
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    static class GraphApi
    {
        public static void Register()
        {
            Server.Add("graph", "GET", "v1.0/(users|devices)", List);
            Server.Add("oauth2", "POST", "([^/]+)/oauth2/v2.0/token", Token);
        }

        static void List(Call c)
        {
            if (!Server.TokenOk("graph", c.Bearer()))
            {
                c.Json(401, new JObject { ["error"] = new JObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token validation failure.",
                    ["innerError"] = new JObject { ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString() } } });
                return;
            }
            string set = c.Route.Groups[1].Value.ToLower();
            var all = Server.List("graph/" + set + ".json");
            int top = Math.Min(c.QInt("$top", (int?)Server.Read("graph/settings.json")?["page_size"] ?? 100, 1), 999), skip = c.QInt("$skiptoken", 0, 0);
            var body = new JObject { ["@odata.context"] = c.BaseUrl + "v1.0/$metadata#" + set, ["value"] = new JArray(all.Skip(skip).Take(top)) };
            if (skip + top < all.Count)
            {
                string keep = string.Concat(c.Query.Where(q => q.Key != "$top" && q.Key != "$skiptoken").Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value) + "&"));
                body["@odata.nextLink"] = c.BaseUrl + "v1.0/" + set + "?" + keep + "$top=" + top + "&$skiptoken=" + (skip + top);
            }
            c.Json(200, body);
        }

        static void Token(Call c)
        {
            var f = c.Form();
            string Get(string k) => f.TryGetValue(k, out string v) ? v : null;
            string tenant = c.Route.Groups[1].Value, id = Get("client_id"), rt = Get("refresh_token");
            JToken client = Server.Creds("oauth2", "clients").FirstOrDefault(x => (string)x["client_id"] == id
                && string.Equals((string)x["tenant"] ?? tenant, tenant, StringComparison.OrdinalIgnoreCase));
            if (Get("grant_type") != "refresh_token")
                c.Json(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Only refresh_token is served here." });
            else if (client == null || (string)client["client_secret"] != Get("client_secret"))
                c.Json(400, new JObject { ["error"] = "invalid_client", ["error_description"] = "Invalid client secret provided." });
            else if (rt == null || !(Server.IssuedOk("oauth2-rt " + id, rt) || (client["refresh_tokens"] as JArray ?? new JArray()).Any(t => (string)t == rt)))
                c.Json(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The provided refresh token is invalid or expired." });
            else
                c.Json(200, new JObject { ["token_type"] = "Bearer", ["scope"] = Get("scope") ?? "", ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                    ["access_token"] = Server.Issue("graph", 3600), ["refresh_token"] = Server.Issue("oauth2-rt " + id, 90 * 86400) });
        }
    }
}
