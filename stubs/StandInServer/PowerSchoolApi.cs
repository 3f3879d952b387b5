// Stands in for the PowerSchool SIS REST API (ws/v1), in the JSON shape the product's PowerSchoolImporter reads.
//   POST oauth/access_token/  HTTP Basic client_id:client_secret, form grant_type=client_credentials
//        -> {"access_token":"...","token_type":"Bearer","expires_in":"2592000"}; wrong client 401.
//   GET  ws/v1/district                         -> {"district":{...district.json...}}
//   GET  ws/v1/district/school?pagesize=&page=  -> {"schools":{"@expansions":"..","school":[...]}}
//   GET  ws/v1/school/{id}/student?pagesize=&page=&q=&expansions=  -> {"students":{"@expansions":"..","student":[...]}}
//   GET  ws/v1/school/{id}/staff?pagesize=&page=&expansions=       -> {"staffs":{"@expansions":"..","staff":[...]}}
//        (school 0: staff affiliated with school_id 0, the district office)
//   GET  ws/v1/student/{id}?extensions=u_a[,u_b]&expansions=  -> {"student":{..,"_extension_data":{"_table_extension":
//        {"recordFound":true,"name":"u_a","_field":[{"name":"bus","value":"12"}]}}}} (the first table asked for)
// Bearer from the token call; else 401. pagesize defaults to 100, page to 1; past the last page the list is left out.
// q is FIQL: path==value or path!=value (* wildcard), ';' and, ',' or; a bad term gives 400.
// Expansion members (e.g. school_enrollment, contact_info, emails) are sent only when asked for in expansions=.
// Data: powerschool/district.json, schools.json, students.json (school_enrollment.school_id places a student;
// "_extensions": {"u_a": {"bus":"12"}} holds its extension rows), staff.json (school_affiliations..school_id).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    static class PowerSchoolApi
    {
        const string StudentExpansions = "demographics, addresses, alerts, phones, school_enrollment, ethnicity_race, contact, contact_info, initial_enrollment, schedule_setup, fees, lunch, global_id";
        const string StaffExpansions = "addresses, emails, phones, school_affiliations";

        public static void Register()
        {
            Server.Add("powerschool", "POST", "oauth/access_token", Token);
            Server.Add("powerschool", "GET", "ws/v1/district", c => { if (Authorized(c)) c.Json(200, new JObject { ["district"] = Server.Read("powerschool/district.json") }); });
            Server.Add("powerschool", "GET", "ws/v1/district/school", Schools);
            Server.Add("powerschool", "GET", @"ws/v1/school/(\d+)/(student|staff)", People);
            Server.Add("powerschool", "GET", @"ws/v1/student/(\d+)", Student);
        }

        static void Token(Call c)
        {
            if (!Server.ClientOk("powerschool", c.Basic()))
                c.Json(401, new JObject { ["error"] = "invalid_client" });
            else if (!c.Form().TryGetValue("grant_type", out string g) || g != "client_credentials")
                c.Json(400, new JObject { ["error"] = "unsupported_grant_type" });
            else
                c.Json(200, new JObject { ["access_token"] = Server.Issue("powerschool", 2592000), ["token_type"] = "Bearer", ["expires_in"] = "2592000" });
        }

        static bool Authorized(Call c)
        {
            if (Server.TokenOk("powerschool", c.Bearer()))
                return true;
            c.Json(401, new JObject { ["message"] = "Authorization failed" });
            return false;
        }

        static JObject Page(Call c, IEnumerable<JToken> all, string key, string expansions)
        {
            int size = c.QInt("pagesize", 100, 1);
            var page = all.Skip((c.QInt("page", 1, 1) - 1) * size).Take(size).ToList();
            var box = new JObject { ["@expansions"] = expansions, ["@extensions"] = "" };
            if (page.Count > 0)
                box[key] = new JArray(page);
            return box;
        }

        static void Schools(Call c)
        {
            if (Authorized(c))
                c.Json(200, new JObject { ["schools"] = Page(c, Server.List("powerschool/schools.json"), "school", "school_boundary, full_time_equivalencies, school_terms") });
        }

        static void People(Call c)
        {
            if (!Authorized(c))
                return;
            string school = c.Route.Groups[1].Value;
            bool staff = c.Route.Groups[2].Value.ToLower() == "staff";
            if (!(staff && school == "0") && !Server.List("powerschool/schools.json").Any(s => Text(s["id"]) == school))
            {
                c.Json(404, new JObject { ["message"] = "school " + school + " not found" });
                return;
            }
            IEnumerable<JToken> people = staff
                ? Server.List("powerschool/staff.json").Where(s => s.SelectTokens("school_affiliations..school_id").Any(t => Text(t) == school))
                : Server.List("powerschool/students.json").Where(s => Text(s.SelectToken("school_enrollment.school_id")) == school);
            List<JToken> found;
            try
            {
                found = people.Where(p => Matches(p, c.Q("q"))).ToList();
            }
            catch (FormatException ex)
            {
                c.Json(400, new JObject { ["message"] = ex.Message });
                return;
            }
            string all = staff ? StaffExpansions : StudentExpansions;
            var shaped = found.Select(p => Shape(p, c.Q("expansions"), all));
            c.Json(200, staff ? new JObject { ["staffs"] = Page(c, shaped, "staff", all) } : new JObject { ["students"] = Page(c, shaped, "student", all) });
        }

        static void Student(Call c)
        {
            if (!Authorized(c))
                return;
            JToken rec = Server.List("powerschool/students.json").FirstOrDefault(s => Text(s["id"]) == c.Route.Groups[1].Value);
            if (rec == null)
            {
                c.Json(404, new JObject { ["message"] = "student not found" });
                return;
            }
            JObject student = Shape(rec, c.Q("expansions"), StudentExpansions);
            student.AddFirst(new JProperty("@extensions", c.Q("extensions") ?? ""));
            student.AddFirst(new JProperty("@expansions", StudentExpansions));
            // PowerSchool answers every extension table asked for; this stub fills in only the
            // first non-empty name and ignores the rest.
            string table = (c.Q("extensions") ?? "").Split(',').Select(t => t.Trim()).FirstOrDefault(t => t.Length > 0);
            if (table != null)
            {
                var ext = new JObject { ["recordFound"] = false, ["name"] = table };
                if (rec["_extensions"]?[table] is JObject row)
                {
                    ext["recordFound"] = true;
                    ext["_field"] = new JArray(row.Properties().Select(p => new JObject { ["name"] = p.Name, ["value"] = Text(p.Value) }));
                }
                student["_extension_data"] = new JObject { ["_table_extension"] = ext };
            }
            c.Json(200, new JObject { ["student"] = student });
        }

        /// <summary>A copy of the record without its data-only _extensions and without the expansions not asked for.</summary>
        static JObject Shape(JToken rec, string asked, string all)
        {
            var copy = (JObject)rec.DeepClone();
            copy.Remove("_extensions");
            var wanted = (asked ?? "").Split(',').Select(s => s.Trim());
            foreach (string name in all.Split(',').Select(s => s.Trim()).Except(wanted))
                copy.Remove(name);
            return copy;
        }

        static bool Matches(JToken rec, string q) =>
            string.IsNullOrEmpty(q) || q.Split(';').All(and => and.Split(',').Any(term => Term(rec, term)));

        static bool Term(JToken rec, string term)
        {
            // Only == and != parse here; relational FIQL operators that PowerSchool also accepts,
            // such as =gt= or =le=, fail the pattern and give 400.
            Match m = Regex.Match(term, @"^([\w.]+)(==|!=)(.*)$");
            if (!m.Success)
                throw new FormatException("Invalid query term: " + term);
            var value = new Regex("^" + Regex.Escape(m.Groups[3].Value).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            bool hit = rec.SelectTokens(m.Groups[1].Value).Any(t => value.IsMatch(Text(t)));
            return m.Groups[2].Value == "==" ? hit : !hit;
        }

        static string Text(JToken t) => t is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "" : "";
    }
}
