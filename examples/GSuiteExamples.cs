using System;
using Google.Apis.Auth.OAuth2.Responses;
using GSuiteAPI;

namespace Examples
{
    /// <summary>
    /// gsuite-tokens RULE_ID USER: stores, reads, deletes and clears a Google token through GSuiteDataStore, as Google's
    /// auth library calls its IDataStore, on the import rule (configuration record) RULE_ID; each step prints its result.
    /// </summary>
    public static class GSuiteExamples
    {
        public static int Run(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[1], out int ruleID))
            {
                Console.Error.WriteLine("usage: Examples.exe gsuite-tokens RULE_ID USER");
                return 2;
            }
            string user = args[2];
            GSuiteDataStore store = new GSuiteDataStore(ruleID);
            store.StoreAsync(user, new TokenResponse { AccessToken = "access-" + Guid.NewGuid().ToString("N"), RefreshToken = "refresh-1", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
            store.StoreAsync("oauth_state", "state-1").Wait();
            Console.WriteLine("stored: " + store.GetAsync<TokenResponse>(user).Result?.AccessToken + ", oauth_state " + store.GetAsync<string>("oauth_state").Result);
            store = new GSuiteDataStore(ruleID);
            Console.WriteLine("new session: " + store.GetAsync<TokenResponse>(user).Result?.AccessToken + ", oauth_state " + (store.GetAsync<string>("oauth_state").Result ?? "(none)"));
            store.DeleteAsync<TokenResponse>(user).Wait();
            store.ClearAsync().Wait();
            Console.WriteLine("deleted and cleared: " + (store.GetAsync<TokenResponse>(user).Result?.AccessToken ?? "(none)"));
            store.ClearToken();
            Console.WriteLine("token cleared: " + (store.GetAsync<TokenResponse>(user).Result?.AccessToken ?? "(none)"));
            return 0;
        }
    }
}
