/*
 * Serves the MVC endpoints that link the service to Microsoft identity. It runs a two-step
 * authorization-code flow for mail (IMAP/SMTP) tokens, a client-credential flow for a Graph token
 * and an Azure sync trigger, plus helpers for the signed-in identity, sign-out and a feature
 * check. Mail sends the browser to the tenant's authorize endpoint with a random state that is
 * also kept in a cookie. Mail_step2 receives the code, checks the state against that cookie,
 * exchanges the code through ExchangeCodeForToken and stores the result with SaveToken. Mail,
 * Mail_step2 and SetupAuthentication each open their own trusted census session and read tenant,
 * client and secret fields from a configuration record. When one of them fails, it logs the error
 * and redirects to a not-enabled page instead of throwing.
 */
using Microsoft.Owin.Security;
using System;
using System.IO;
using System.Net;
using System.Web;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using System.Security.Claims;
using System.Threading.Tasks;
using Azure.Identity;
using static MqCenCore.ConfigurationItemManager;
using Azure.Core;
using Task = System.Threading.Tasks.Task;
using static MqUtilsNET.GlobalVariables;
using static MqCenCore.ConfigurationItem;
using VNDBUtils;
using System.Linq;
using RecordImporter;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user unless it carries AllowAnonymous. GetIdentity,
    /// LogOut and GetUser have no such attribute, so they are the only actions that still need a
    /// signed-in user.
    /// </summary>
    [System.Web.Mvc.Authorize]
    public class MSAuthController : System.Web.Mvc.Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";
        public const string USER_NAME_PARAMETER = "UserName";


        /// <summary>
        /// Format string for the tenant's OAuth 2.0 v2 endpoint base. Placeholder {0} takes the
        /// tenant id, and callers append either "authorize?…" or "token" to build the full
        /// endpoint.
        /// </summary>
        private const string MICROSOFT_LOGIN = "https://login.microsoftonline.com/{0}/oauth2/v2.0/";

        /// <summary>
        /// Passed with the service logon user and session file to OpenTrustedSession by every
        /// action that opens a census session.
        /// </summary>
        private const string SESSION_PASSWORD = "SESSION_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Name of the HttpOnly cookie that carries the OAuth state from Mail to Mail_step2, so the
        /// callback can be matched to the browser that started it.
        /// </summary>
        private const string MAIL_STATE_COOKIE = "MailState";


        /// <summary>
        /// Posts a form-encoded token request and loads the JSON reply into the caller-owned
        /// jsonToken, which is filled in place. It returns true only when the reply contains an
        /// access_token member. A non-success HTTP status makes GetResponse throw WebException,
        /// which is caught, so any failure returns false and leaves jsonToken holding whatever was
        /// loaded before the error.
        /// </summary>
        private static bool ExchangeCodeForToken(string uri, string body, Chilkat.JsonObject jsonToken)
        {
            bool retVal = false;

            try
            {
                MqEventLog.LogInformation("mail_step3: start :");
                HttpWebRequest client = (HttpWebRequest)WebRequest.Create(uri);
                

                client.Method = "POST";
                client.Accept = "application/json";
                client.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be set before GetRequestStream is opened, because
                // HttpWebRequest sends the headers at that point.
                client.ContentLength = body.Length;
                using (Stream stream = client.GetRequestStream())
                {
                    StreamWriter sw = new StreamWriter(stream);
                    sw.Write(body);
                    // Closing the writer flushes the body into the request stream before
                    // GetResponse sends the request.
                    sw.Close();
                }

                var response = (HttpWebResponse)client.GetResponse();
                MqEventLog.LogInformation("Mail_step3:request response code:" + response.StatusCode);
                using (Stream stream = response.GetResponseStream())
                {
                    StreamReader sr = new StreamReader(stream);
                    var resultBody = sr.ReadToEnd();
                    sr.Close();
                    // The whole body is loaded, so error members the endpoint sends back (such as
                    // error and error_description) also land in jsonToken.
                    jsonToken.Load(resultBody);
                   
                }

                // Success depends only on whether the member exists, not on its value.
                retVal = jsonToken.HasMember("access_token");
                MqEventLog.LogInformation("mail_step3:jsonToken received:" + retVal);
                
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
                retVal = false;
            }

            return retVal;
        }


        /// <summary>
        /// Start the syncronization with Azure.
        /// </summary>
        /// <returns></returns>
        [System.Web.Mvc.AllowAnonymous]
        [System.Web.Mvc.HttpGet]
        public async Task<StandardResponse> Sync()
        {
                // The response starts out as success, and each failure path below overwrites
                // Result and Message. Every outcome returns the same object with Redirect pointing
                // at the root.
                StandardResponse retunValue = new StandardResponse
                {
                    Result = true,
                    Redirect = "/",
                    Message = "Sync Done"
                };
                
                try
                {
                    MqEventLog.LogInformation("Synchronizing devices or users for Azure.", MqEventLog.EventLogLevel.ALWAYS);
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    // The service logon info file supplies the user and session file that
                    // OpenTrustedSession needs. Mail, Mail_step2 and SetupAuthentication open
                    // their sessions the same way.
                    VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    // When the trusted session cannot be opened, no import is attempted and the
                    // response reports the sync error.
                    if (session.OpenTrustedSession(info.User, info.CenSessionFile, SESSION_PASSWORD))
                    {

                        AzureImporter importer = new AzureImporter(session);

                        // The response is marked as failed when SyncAll returns true, and left as
                        // success when it returns false.
                        if (importer.SyncAll())
                        {
                            retunValue.Result = false;
                            retunValue.Message = "error on SyncAll";
                            
                        }

                    }
                    else
                    {
                        retunValue.Result = false;
                        retunValue.Message = "error on SyncAll";
                    }
                }
                catch (Exception exception)
                {
                    MqEventLog.LogError(exception);
                    retunValue.Result = false;
                    retunValue.Message = "error on SyncAll";
                }
                

                return retunValue;
                

        }

        /// <summary>
        /// Start the syncronization with Azure.
        /// </summary>
        /// <returns></returns>
        [System.Web.Mvc.AllowAnonymous]
        [System.Web.Mvc.HttpGet]
        public async Task<System.Web.Mvc.ActionResult> SyncAll()
        {
            // Exposes Sync over HTTP. AllowGet is required because MVC's Json refuses GET requests
            // unless it is passed explicitly.
            var result = await Sync();
            
            return Json(result, System.Web.Mvc.JsonRequestBehavior.AllowGet);
        }
            

    
        /// <summary>
        /// Turns the claims of the already-authenticated user into an ExternalLogon sign-in, then
        /// redirects. The target is the default logon URL, with the sign-in's redirect appended
        /// when SignIn succeeds. When GetDefaultLogonURL itself throws, logonURL stays an empty
        /// string and the redirect uses that.
        /// </summary>
        public System.Web.Mvc.RedirectResult GetIdentity()
        {
            string logonURL = "";
            MqEventLog.LogInformation("MSAuthController.GetIdentity, starting", MqEventLog.EventLogLevel.ALWAYS);
            try
            {

                MqEventLog.LogInformation("Context", MqEventLog.EventLogLevel.ALWAYS);
                var context = HttpContext.GetOwinContext();

                MqEventLog.LogInformation("ExternalLogon", MqEventLog.EventLogLevel.ALWAYS);

                // The base logon URL is read first so that a later failure in claims handling or
                // SignIn still redirects to it.
                logonURL = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);

                // The cast yields null for a non-claims identity, and the null-conditional lookups
                // below then leave Name, UserName and Subject null rather than throwing.
                System.Security.Claims.ClaimsIdentity externalIdentity = User.Identity as ClaimsIdentity;


                ViewBag.Name = externalIdentity?.FindFirst("name")?.Value;

                MqEventLog.LogInformation("After the Claims", MqEventLog.EventLogLevel.ALWAYS);

                // Only the standard Name claim is passed to SignIn; the "name" and nameidentifier
                // claims go only to the ViewBag.
                ExternalLogonInfo loginInfo = new ExternalLogonInfo
                {
                    UserName = externalIdentity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value
                };

                MqEventLog.LogInformation("logininfo:" + loginInfo.UserName, MqEventLog.EventLogLevel.ALWAYS);

                ViewBag.Username = loginInfo.UserName;
                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName, MqEventLog.EventLogLevel.ALWAYS);
                ViewBag.Subject = externalIdentity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

                ExternalLogon logon = new ExternalLogon(Request);

                // On success the returned path is concatenated directly onto logonURL, so it must
                // already be in a form that can simply be appended.
                if (logon.SignIn(loginInfo, out string defaultRedirect))
                {
                    logonURL += defaultRedirect;
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return Redirect(logonURL);
        }
      
        /// <summary>
        /// Reports whether Azure authentication is switched on in the global settings. Only a
        /// stored value of 1 counts as enabled. Any other value, or an exception while reading it,
        /// returns false.
        /// </summary>
        [System.Web.Mvc.AllowAnonymous]
        public bool IsEnabled()
        {
            bool retVal = false;
            try
            {
                int enabled = (GlobalVariables.Variables[Setting.SYSTEM_ENABLE_AZURE_AUTH.ToString()]).IfNullL();

                MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + enabled, MqEventLog.EventLogLevel.ALWAYS);
                retVal = enabled == 1;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }
            return retVal;
        }

        [System.Web.Mvc.AllowAnonymous]
        public bool IsAuthenticated()
        {
            // Reflects ASP.NET's view of the current request, without touching OWIN or the census
            // session.
            return Request.IsAuthenticated;
        }

        /// <summary>
        /// Signs out of every authentication type registered in the OWIN context, not just the one
        /// used to sign in, so all middleware-issued sessions are ended at once.
        /// </summary>
        public void LogOut()
        {
            var owin = Request.GetOwinContext();

            var cookies = owin.Request.Cookies;

            owin.Authentication.SignOut(
                HttpContext.GetOwinContext().Authentication.GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());
        }


        /// <summary>
        /// First step of the mail authorization-code flow for configuration record id. It redirects
        /// the browser to the tenant's authorize endpoint, asking for IMAP and SMTP delegated
        /// scopes plus offline_access for a refresh token. When the session cannot be opened, or
        /// the record lacks a mail client id or tenant id, it redirects to the not-enabled page
        /// instead.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.AllowAnonymous]
        public System.Web.Mvc.ActionResult Mail(int id)
        {
            MqEventLog.LogInformation("Starting mail");
            StandardResponse cirsResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };


            // The default result is set before anything runs, so every early exit and exception
            // still returns this redirect.
            System.Web.Mvc.ActionResult result = Redirect(cirsResult.Redirect);
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(info.User, info.CenSessionFile, SESSION_PASSWORD))
                {
                    string urlString = session.PublicURL();

                    // Normalizes the public URL to end in the connect path. For example,
                    // "host/app" becomes "host/app/" and then "host/app/connect/", while a URL
                    // that already contains "connect" anywhere is left as it is. Mail_step2
                    // repeats this exact logic, because the token request must send the same
                    // redirect_uri as the authorize request.
                    if (!urlString.Contains("connect"))
                    {
                        if (urlString.EndsWith(@"/") == false)
                        {
                            urlString += @"/";
                        }
                        urlString += @"connect/";
                    }

                    // Configuration records live in the MSAzure project template. The id from the
                    // route selects the record holding the tenant and client values.
                    var project = session.Projects.Get(VNProject.ProjTemplate.MSAzure);
                    var record = project.Records.GetRecord(id, false);
                    
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + record.ID, MqEventLog.EventLogLevel.ALWAYS);
                    FieldValueCollection nameValues = record.GetFieldValues(new[] { DtsFields.MailClientID, DtsFields.TenantID });

                    // Microsoft sends the authorization code back to this path, which routes to
                    // Mail_step2.
                    string redirect_uri = $"{urlString}MSAuth/mail_step2/";
                    string client_id = nameValues.GetValueS(DtsFields.MailClientID);
                    string tennantId = nameValues.GetValueS(DtsFields.TenantID);

                    MqEventLog.LogInformation($"Tennant:{tennantId}\n ClientId:{client_id}", MqEventLog.EventLogLevel.ALWAYS);
                    if (!String.IsNullOrEmpty(client_id) && !String.IsNullOrEmpty(tennantId))
                    {
                        Chilkat.HttpRequest http = new Chilkat.HttpRequest();
                        http.AddParam("client_id", client_id);
                        http.AddParam("redirect_uri", redirect_uri);
                        http.AddParam("response_type", "code");
                        http.AddParam("scope", "openid profile offline_access https://outlook.office.com/IMAP.AccessAsUser.All  https://outlook.office.com/SMTP.Send");
                        byte[] nonce = new byte[16];
                        System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(nonce);
                        // The state has the form "<record id>.<32 hex chars>". For id 7 it becomes
                        // "7." followed by the 16 random bytes in hex with the dashes removed.
                        // Mail_step2 reads the record id back from the part before the first dot.
                        string state = id + "." + BitConverter.ToString(nonce).Replace("-", "");
                        // The same state goes into an HttpOnly cookie. Mail_step2 accepts the
                        // callback only when the returned state equals this cookie value exactly.
                        Response.Cookies.Add(new HttpCookie(MAIL_STATE_COOKIE, state) { HttpOnly = true });
                        http.AddParam("state", state);

                        // The tenant value is read from nameValues again, and it is the same value
                        // that was checked above.
                        string auth_url = string.Format(MICROSOFT_LOGIN, nameValues.GetValueS(DtsFields.TenantID)) + "authorize?" + http.GetUrlEncodedParams();

                        MqEventLog.LogInformation($"using auth_url:{auth_url}", MqEventLog.EventLogLevel.ALWAYS);

                        result = Redirect(auth_url);
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception, MqEventLog.EventLogLevel.ERROR);
            }

            return result;
        }
        /// <summary>
        /// Callback for the mail authorization-code flow. It validates state against the cookie,
        /// recovers the record id from it, exchanges the code for tokens and saves them on that
        /// record's import rule. It returns the success redirect only when SaveToken returns a
        /// result; every other path keeps the not-enabled redirect.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.AllowAnonymous]
        public System.Web.Mvc.ActionResult Mail_step2()
        {
            MqEventLog.LogInformation("Starting mail2", MqEventLog.EventLogLevel.ALWAYS);
            StandardResponse cirsResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };


            System.Web.Mvc.ActionResult result = Redirect(cirsResult.Redirect);

            try
            {
                int sendingId = 0;
                string state = "";

                // A missing state, a missing cookie or any mismatch leaves sendingId at 0, and the
                // check below then skips all processing.
                if (!string.IsNullOrEmpty(Request["state"]) && Request["state"] == Request.Cookies[MAIL_STATE_COOKIE]?.Value)
                {
                    state = Request["state"];
                    // When the part before the first dot is not an integer, TryParse leaves
                    // sendingId at 0, which also stops processing.
                    int.TryParse(state.Split('.')[0], out sendingId);
                    MqEventLog.LogInformation("State:" + state + " id:" + sendingId, MqEventLog.EventLogLevel.ALWAYS);
                }

                if (sendingId > 0)
                {
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(info.User, info.CenSessionFile, SESSION_PASSWORD))
                    {
                        string urlString = session.PublicURL();

                        // Must produce the same string that Mail produced, because the token
                        // endpoint compares the redirect_uri here with the one sent to authorize.
                        if (!urlString.Contains("connect"))
                        {
                            if (urlString.EndsWith(@"/") == false)
                            {
                                urlString += @"/";
                            }
                            urlString += @"connect/";
                        }

                        var project = session.Projects.Get(VNProject.ProjTemplate.MSAzure);

                        var record = project.Records.GetRecord(sendingId, false);
                        MqEventLog.LogInformation($"I got the ConfigurationItem:{record.ID}", MqEventLog.EventLogLevel.ALWAYS);

                        // MailSecret is read here in addition to the fields Mail used, because the
                        // code exchange authenticates the client with its secret.
                        FieldValueCollection nameValues = record.GetFieldValues(new[] { DtsFields.MailClientID, DtsFields.MailSecret, DtsFields.TenantID });

                        Chilkat.JsonObject token = new Chilkat.JsonObject();
                        // Without a code parameter, for example when the user denies consent,
                        // nothing is exchanged or saved and the default redirect is returned.
                        if (!String.IsNullOrEmpty(Request.Params["code"]))
                        {
                           
                            string secretKey = Request["code"];
                            string redirect_uri = $"{urlString}MSAuth/mail_step2/";

                            string formUrlEncodedBody = @"client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}&access_type=offline";
                            // Each value is URL-encoded separately so that characters such as '&'
                            // or '=' in the secret or code cannot break the form body.
                            formUrlEncodedBody = string.Format(formUrlEncodedBody, WebUtility.UrlEncode(nameValues.GetValueS(DtsFields.MailClientID)), WebUtility.UrlEncode(nameValues.GetValueS(DtsFields.MailSecret)),
                                WebUtility.UrlEncode(secretKey), WebUtility.UrlEncode(redirect_uri));

                            string uri = string.Format(MICROSOFT_LOGIN, nameValues.GetValueS(DtsFields.TenantID)) + "token";




                            MqEventLog.LogInformation($"mail_step2: Now sending to step3 uri:{uri}");

                            //Make the call
                            if (ExchangeCodeForToken(uri, formUrlEncodedBody, token))
                            {
                                MqEventLog.LogInformation("Step3 ok, now starting to save, sendingid:" + sendingId);
                                // A null result means the save threw, and the ?? keeps the default
                                // redirect in that case.
                                System.Web.Mvc.ActionResult r = SaveToken(sendingId, token, project, cirsResult);
                                result = r ?? result;
                            }

                            // The refresh through Oauth2 runs whether or not the exchange or the
                            // save succeeded, using the record as it was loaded before the save.
                            Oauth2 o = new Oauth2();
                            o.RefreshToken(record, true);
                            MqEventLog.LogInformation("mail_step2 new token received:" + !string.IsNullOrEmpty(o.GetToken()));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception, MqEventLog.EventLogLevel.ERROR);
            }

            return result;
        }

        /// <summary>
        /// Returns the name of the OWIN-authenticated user. It runs only for signed-in callers
        /// because of the class-level Authorize.
        /// </summary>
        public string GetUser()
        {
            return Request.GetOwinContext().Authentication.User.Identity.Name;
        }
          
        /// <summary>
        /// Gets an application (client-credential) token for record id through GetUDIToken and
        /// stores it in the record's Configuration field. A record without a ClientID, a failed
        /// token request or a failed save all end on the not-enabled redirect.
        /// </summary>
        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.AllowAnonymous]
        public async Task<System.Web.Mvc.ActionResult> SetupAuthentication(int id)
        {
            MqEventLog.LogInformation("Starting SetupAuth");
            StandardResponse cirsResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };


            System.Web.Mvc.ActionResult result = Redirect(cirsResult.Redirect);


            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(info.User, info.CenSessionFile, SESSION_PASSWORD))
                {
                    var project = session.Projects.Get(VNProject.ProjTemplate.MSAzure);
                    var record = project.Records.GetRecord(id, false);
                    // MailClientID is loaded too, but only ClientID decides below whether the flow
                    // runs.
                    FieldValueCollection nameValues = record.GetFieldValues(new DeclaredDtsField[] { DtsFields.MailClientID,  DtsFields.ClientID });
                    string clientID = nameValues.GetValueS(DtsFields.ClientID);
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + record.ID + " and the ClientID:" + clientID, MqEventLog.EventLogLevel.ALWAYS);

                    if (!String.IsNullOrEmpty(clientID))
                    {
                        if (GetUDIToken(record, out AccessToken token))
                        {
                            // This overload is called with DtsFields.Configuration, so the token
                            // goes there instead of the AccessToken field. No refresh token is
                            // written, because the client-credential response has none.
                            result = SaveToken(id, token, project, cirsResult, DtsFields.Configuration) ?? result;


                        }
                    }
                }

                MqEventLog.LogInformation("SetupAuth Finished");

            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }
            return result;
             
        }

       
        /// <summary>
        /// Overload for AccessToken results that always targets the AccessToken field.
        /// </summary>
        private System.Web.Mvc.ActionResult SaveToken(int id, AccessToken token, VNProject project, StandardResponse contentResult)
        {
            return SaveToken(id, token, project, contentResult, DtsFields.AccessToken);
        }

        /// <summary>
        /// Saves a token-endpoint JSON reply onto the import rule found by id. It writes
        /// access_token into the AccessToken field, refresh_token into RefreshToken, and an expiry
        /// computed from expires_in. It returns the success redirect when the update succeeds. When
        /// the update fails, it returns contentResult's redirect, or JSON when that redirect is
        /// blank. It returns null when an exception is thrown.
        /// </summary>
        private System.Web.Mvc.ActionResult SaveToken(int id, Chilkat.JsonObject token, VNProject project, StandardResponse contentResult)
        {
            DeclaredDtsField WhereTosave = DtsFields.AccessToken;
            System.Web.Mvc.ActionResult result = null;
            try
            {
                // The import rule is looked up by the same id as the configuration record, and its
                // DtsRecord is what gets updated.
                ImportRule importR = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + WhereTosave.Name);
                double seconds = 0;
                // A missing or non-numeric expires_in leaves seconds at 0, and the expiry then
                // equals the current time. For example, expires_in "3599" gives an expiry 3599
                // seconds from now, in local server time.
                double.TryParse(token.StringOf("expires_in"), out seconds);

                DateTime nextUpdateAccessDateTime = DateTime.Now;

                if (seconds > 0)
                {
                    nextUpdateAccessDateTime =  nextUpdateAccessDateTime.AddSeconds(seconds);
                }
                FieldValueCollection nameValues = new FieldValueCollection(project);
                nameValues.Add(WhereTosave, token.StringOf("access_token"), "");
                nameValues.Add(DtsFields.ExpirationDate, nextUpdateAccessDateTime, "");
                nameValues.Add(DtsFields.RefreshToken, token.StringOf("refresh_token"), "");

                // On success, contentResult is mutated, so the caller's object also reports Result
                // true and the success redirect.
                if (importR.DtsRecord.Update(nameValues))
                {
                    contentResult.Result = true;
                    contentResult.Redirect= "/connect/Success.html";
                    result = Redirect(contentResult.Redirect);

                    
                }
                else
                {
                    // The callers in this file pass the not-enabled redirect, so a failed update
                    // sends the browser there. The JSON branch is used only when a caller supplies
                    // a blank Redirect.
                    if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                    {
                        result = Redirect(contentResult.Redirect);
                    }
                    else
                    {
                        result = Json(contentResult, System.Web.Mvc.JsonRequestBehavior.AllowGet);
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }

            return result;
        }
        /// <summary>
        /// Same save logic as the JSON overload, but driven by an Azure.Core AccessToken and a
        /// caller-chosen target field. It writes the token and its ExpiresOn, taken as a DateTime,
        /// and has no refresh token to store.
        /// </summary>
        private System.Web.Mvc.ActionResult SaveToken(int id, AccessToken token, VNProject project, StandardResponse contentResult, DeclaredDtsField WhereTosave)
        {
            System.Web.Mvc.ActionResult result = null;
            try
            {
                ImportRule importR = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + WhereTosave.Name);

                FieldValueCollection nameValues = new FieldValueCollection(project);
                nameValues.Add(WhereTosave, token.Token, "");
                // ExpiresOn is a DateTimeOffset, and its DateTime part keeps the offset's clock
                // time without converting it to local time.
                nameValues.Add(DtsFields.ExpirationDate, token.ExpiresOn.DateTime, "");

                if (importR.DtsRecord.Update(nameValues))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    result = Redirect(contentResult.Redirect);


                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                    {
                        result = Redirect(contentResult.Redirect);
                    }
                    else
                    {
                        result = Json(contentResult, System.Web.Mvc.JsonRequestBehavior.AllowGet);
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }

            return result;
        }
        /// <summary>
        /// Requests an application token for Microsoft Graph with the record's tenant, client id
        /// and secret key, using the client-credential grant against the public Azure cloud. It
        /// returns true whenever GetToken does not throw, without checking the token text. On
        /// failure the out token stays the default value set at the start.
        /// </summary>
        private bool GetUDIToken(DtsRecord configItemOaut, out AccessToken token)
        {

            bool retVal = false;
            token = new AccessToken();
            try
            {



                TokenCredentialOptions options = new TokenCredentialOptions
                {
                    AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                };

                MqEventLog.LogInformation("Starting the Users,Devices Intune get token");


                // The .default scope asks for every application permission already granted to the
                // app registration, which is how client-credential grants must request Graph
                // access.
                string[] scopes = new[] { "https://graph.microsoft.com/.default" };
                MqEventLog.LogInformation("We are  using  scopes for :" + scopes[0]
                    + "\ntennant:" + configItemOaut.GetFieldValueS(DtsFields.TenantID.ID)
                     + "\nClient:" + configItemOaut.GetFieldValueS(DtsFields.ClientID.ID), MqEventLog.EventLogLevel.ALWAYS);
                

                ClientSecretCredential cred = new ClientSecretCredential
                    (configItemOaut.GetFieldValueS(DtsFields.TenantID.ID)
                    , configItemOaut.GetFieldValueS(DtsFields.ClientID.ID)
                    , configItemOaut.GetFieldValueS(DtsFields.SecretKey.ID), options);


                var requestContext = new TokenRequestContext(scopes);
                // GetToken runs synchronously and blocks the request thread until Azure responds.
                token = cred.GetToken(requestContext);

            
                retVal = true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError("GetUDIToken:" + e);
            }
            return retVal;
        }


        /// <summary>
        /// Tries to get a mail token for IMAP and SMTP with the record's mail client id and mail
        /// secret through ClientSecretCredential. It returns true only when a non-empty token
        /// string comes back, and the out token stays default on failure.
        /// </summary>
        private bool GetMailToken(DtsRecord configItemOaut, out AccessToken token)
        {

            bool retVal = false;
            token = new AccessToken();
            try
            {

                DeviceCodeCredentialOptions options = new DeviceCodeCredentialOptions
                {
                    ClientId = configItemOaut.GetFieldValueS(DtsFields.MailClientID),
                    TenantId = configItemOaut.GetFieldValueS(DtsFields.TenantID),

                };
                MqEventLog.LogInformation("TokenCredentials ok", MqEventLog.EventLogLevel.ALWAYS);

           

                string[] scopes = new[] {  "https://outlook.office.com/IMAP.AccessAsUser.All","https://outlook.office.com/SMTP.Send" };


                 
                // Logs the Scope field for comparison, but the request always uses the two fixed
                // scopes above.
                MqEventLog.LogInformation("We want scopes for mail:"+scopes.Length+" from:" + configItemOaut.GetFieldValueS(DtsFields.Scope.ID), MqEventLog.EventLogLevel.ALWAYS);



                // No options are passed, so the credential uses its default authority host.
                ClientSecretCredential cred = new ClientSecretCredential
                    (configItemOaut.GetFieldValueS(DtsFields.TenantID.ID)
                    , configItemOaut.GetFieldValueS(DtsFields.MailClientID.ID)
                    , configItemOaut.GetFieldValueS(DtsFields.MailSecret.ID));

                MqEventLog.LogInformation("Starting Azure Interaction", MqEventLog.EventLogLevel.ALWAYS);
                var requestContext = new TokenRequestContext(scopes);
                MqEventLog.LogInformation("requestContext ok", MqEventLog.EventLogLevel.ALWAYS);
                token = cred.GetToken(requestContext);

                MqEventLog.LogInformation("getTokenasync ok", MqEventLog.EventLogLevel.ALWAYS);


                if (!String.IsNullOrEmpty(token.Token))
                {
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.ALWAYS);
            }
            return retVal;
        }
            
           
            
    }
    
}
