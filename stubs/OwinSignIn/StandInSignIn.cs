// Stands in for the Azure AD (OpenID Connect) sign-in of the site: GET /StandInSignIn?user=NAME signs NAME in (a cookie),
// /StandInSignIn without a user signs out; each request with the cookie is authenticated as that user, with a
// ClaimsIdentity carrying the "name" and ClaimTypes.Name claims. No password is asked: it is for tries and tests only.
using System;
using System.Security.Claims;
using System.Web;
using OwinSignIn;

[assembly: PreApplicationStartMethod(typeof(StandInSignIn), "Start")]

namespace OwinSignIn
{
    public class StandInSignIn : IHttpModule
    {
        public const string AUTHENTICATION_TYPE = "StandInSignIn";
        private const string COOKIE = "StandInSignIn";

        public static void Start()
        {
            HttpApplication.RegisterModule(typeof(StandInSignIn));
        }

        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (s, e) => Authenticate(new HttpContextWrapper(app.Context));
        }

        public void Dispose()
        {
        }

        public static void SignOut(HttpContextBase context)
        {
            context.Response.Cookies.Add(new HttpCookie(COOKIE, "") { Path = "/", Expires = DateTime.Now.AddDays(-1) });
            context.User = null;
        }

        private static void Authenticate(HttpContextBase context)
        {
            string user = context.Request.Cookies[COOKIE]?.Value;
            if (context.Request.Path.EndsWith("/" + AUTHENTICATION_TYPE, StringComparison.OrdinalIgnoreCase))
            {
                user = context.Request.QueryString["user"];
                if (string.IsNullOrEmpty(user))
                    SignOut(context);
                else
                    context.Response.Cookies.Add(new HttpCookie(COOKIE, user) { Path = "/", HttpOnly = true });
                context.Response.ContentType = "text/plain";
                context.Response.Write(string.IsNullOrEmpty(user) ? "signed out" : "signed in " + user);
                context.ApplicationInstance.CompleteRequest();
            }
            else if (!string.IsNullOrEmpty(user))
            {
                context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("name", user), new Claim(ClaimTypes.Name, user) }, AUTHENTICATION_TYPE));
            }
        }
    }
}
