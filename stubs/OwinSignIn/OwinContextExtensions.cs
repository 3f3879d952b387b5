// Stands in for the GetOwinContext() extensions of Microsoft.Owin.Host.SystemWeb (not served by NuGet here): the real
// Microsoft.Owin context over the current request, whose authentication is the stand-in sign-in (StandInSignIn).
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin;
using OwinSignIn;

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            // Microsoft.Owin.Host.SystemWeb throws when Items has no owin.Environment; this stub
            // creates one instead.
            if (!(context.Items["owin.Environment"] is Environment env))
                context.Items["owin.Environment"] = env = new Environment(context);
            return new OwinContext(env);
        }

        public static IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return GetOwinContext(request.RequestContext.HttpContext);
        }

        /// <summary>
        /// The OWIN environment of a request; a sign-out of the stand-in's type signs the user out.
        /// </summary>
        private class Environment : Dictionary<string, object>, IDictionary<string, object>
        {
            private readonly HttpContextBase _context;

            public Environment(HttpContextBase context) : base(StringComparer.Ordinal)
            {
                _context = context;
                // Only headers, the user and an authenticate hook are set, not the
                // owin.RequestPath, owin.RequestMethod or response keys a real OWIN environment
                // carries.
                base["owin.RequestHeaders"] = context.Request.Headers.AllKeys.ToDictionary(k => k, k => context.Request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase);
                base["server.User"] = context.User;
                base["security.Authenticate"] = new Func<string[], Action<IIdentity, IDictionary<string, string>, IDictionary<string, object>, object>, object, Task>(Authenticate);
            }

            object IDictionary<string, object>.this[string key]
            {
                get { return this[key]; }
                set
                {
                    this[key] = value;
                    if (key == "security.SignOut" && value is string[] types && types.Contains(StandInSignIn.AUTHENTICATION_TYPE))
                        StandInSignIn.SignOut(_context);
                }
            }

            private Task Authenticate(string[] types, Action<IIdentity, IDictionary<string, string>, IDictionary<string, object>, object> callback, object state)
            {
                IDictionary<string, object> description = new Dictionary<string, object> { { "AuthenticationType", StandInSignIn.AUTHENTICATION_TYPE } };
                if (types == null)
                    callback(null, null, description, state);
                else if (types.Contains(StandInSignIn.AUTHENTICATION_TYPE) && _context.User?.Identity is IIdentity identity && identity.IsAuthenticated)
                    callback(identity, new Dictionary<string, string>(), description, state);
                return Task.FromResult(0);
            }
        }
    }
}
