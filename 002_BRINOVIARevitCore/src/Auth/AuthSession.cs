/*
 * Runs passwordless sign-in and keeps the resulting tokens in BrinoviaSettings. SendCodeAsync asks
 * for an emailed code, and VerifyAsync trades that code for tokens through StoreTokens.
 * AuthedAsync then sends bearer-token requests through PerformAsync. On a 401 it enters a one-slot
 * semaphore and refreshes, unless another caller has already replaced the access token, then
 * retries exactly once. A second 401, or a failed refresh, clears both tokens and raises
 * AuthException, the exception used for every user-facing failure here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOVIA.Revit.Core.Http;
using BRINOVIA.Revit.Core.Util;

namespace BRINOVIA.Revit.Core.Auth
{
    /// <summary>Raised when a BRINOVIA operation fails with a user-presentable message.</summary>
    public class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    /// <summary>
    /// Passwordless sign-in (OTP) + token lifecycle:
    /// POST /auth/generate-otp, POST /auth/verify-otp → {access,refresh} (refresh may also
    /// arrive as a cookie), POST /auth/token/refresh to renew. Callers should use
    /// AuthedAsync, which refreshes the access token and retries once on 401.
    /// </summary>
    public class AuthSession
    {
        public BrinoviaSettings Settings { get; }
        public BrinoviaHttpClient Client { get; }
        /// <summary>
        /// Lets only one AuthedAsync caller refresh at a time; RefreshAsync itself takes no lock,
        /// so direct callers must serialize it themselves.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);

        public AuthSession(BrinoviaSettings settings, BrinoviaHttpClient client)
        {
            Settings = settings;
            Client = client;
        }

        public bool SignedIn => Settings.SignedIn;
        public string Email => Settings.Email;

        /// <summary>Ask BRINOVIA to email a sign-in OTP. Returns the message; throws AuthException.</summary>
        public async Task<string> SendCodeAsync(string email, CancellationToken ct = default)
        {
            email = (email ?? "").Trim();
            // Only checks that the address is non-empty and contains "@"; no fuller validation is
            // done.
            if (email.Length == 0 || !email.Contains("@"))
                throw new AuthException("Enter your email address");
            var payload = new JsonObject { ["email"] = email };
            var res = await Client.PostJsonAsync("/auth/generate-otp", payload, null, ct).ConfigureAwait(false);
            if (!res.Ok)
                throw new AuthException("Could not send code (" + res.ErrorMessage() + ")");
            string msg = J.Str(J.Pick(res.Json, "message"));
            // Falls back to a fixed text when the reply has no "message" field or that field is
            // empty.
            return string.IsNullOrEmpty(msg) ? "Code sent. Check your email." : msg;
        }

        /// <summary>Exchange the OTP for tokens and persist them. Throws AuthException.</summary>
        public async Task VerifyAsync(string email, string otp, CancellationToken ct = default)
        {
            email = (email ?? "").Trim();
            otp = (otp ?? "").Trim();
            // Only the code is checked here; the email is sent as given after trimming.
            if (otp.Length == 0) throw new AuthException("Enter the code from your email");
            var payload = new JsonObject { ["email"] = email, ["otp"] = otp };
            var res = await Client.PostJsonAsync("/auth/verify-otp", payload, null, ct).ConfigureAwait(false);
            if (!res.Ok)
                throw new AuthException("Sign-in failed (" + res.ErrorMessage() + ")");
            // Throws AuthException if the reply carries no access token; otherwise it stores the
            // tokens together with this email.
            StoreTokens(res, email);
        }

        /// <summary>
        /// Refresh the access token using the stored refresh token. Returns true if a new
        /// access token was obtained. Callers must serialize concurrent refreshes
        /// (AuthedAsync does this via a gate).
        /// </summary>
        public async Task<bool> RefreshAsync(CancellationToken ct = default)
        {
            string refresh = Settings.Refresh;
            // Without a stored refresh token the server is never called, and the method reports
            // failure.
            if (refresh.Length == 0) return false;
            // The refresh token is sent twice: as a cookie named by Settings.RefreshCookie and in
            // the JSON body.
            var extra = new Dictionary<string, string>
            {
                { "Cookie", Settings.RefreshCookie + "=" + refresh },
            };
            var payload = new JsonObject { ["refresh"] = refresh };
            var res = await Client.PostJsonAsync("/auth/token/refresh", payload, extra, ct).ConfigureAwait(false);
            if (!res.Ok) return false;
            string access = J.Str(J.Pick(res.Json, "access", "access_token"));
            // A successful status without an access token still counts as failure, which also
            // keeps StoreTokens from throwing.
            if (access.Length == 0) return false;
            // Passing a null email leaves the stored email unchanged, because SetTokens skips a
            // null email.
            StoreTokens(res, null);
            return true;
        }

        /// <summary>Best-effort logout; clears local tokens regardless.</summary>
        public async Task SignOutAsync()
        {
            try
            {
                string refresh = Settings.Refresh;
                if (refresh.Length > 0)
                {
                    var extra = new Dictionary<string, string> { { "Cookie", Settings.RefreshCookie + "=" + refresh } };
                    // Posts an empty body with no content type; any exception from this call is
                    // swallowed below.
                    await Client.SendAsync("POST", "/auth/logout", extra, new byte[0], null).ConfigureAwait(false);
                }
            }
            catch (Exception) { /* best-effort */ }
            // Runs whether or not the logout request succeeded.
            Settings.ClearTokens();
        }

        /// <summary>
        /// An authenticated request that transparently refreshes the access token and
        /// retries once on 401. Returns the final result (which may still be a failure);
        /// throws AuthException when the session is definitively expired.
        /// </summary>
        public async Task<HttpResult> AuthedAsync(string method, string path,
            JsonNode json = null, IList<KeyValuePair<string, string>> fields = null,
            IList<MultipartFile> files = null, CancellationToken ct = default)
        {
            if (!SignedIn) throw new AuthException("Not signed in");
            // Remembers the token used on the first attempt so that, inside the gate, a token
            // changed by another caller can be detected.
            string usedAccess = Settings.Access;
            HttpResult res = await PerformAsync(method, path, json, fields, files, usedAccess, ct)
                .ConfigureAwait(false);
            if (res.Status == 401)
            {
                bool refreshed = false;
                await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // If the stored token differs from ours and is non-empty, another caller
                    // refreshed while we waited, so the retry reuses its token instead of
                    // refreshing again.
                    if (Settings.Access != usedAccess && Settings.Access.Length > 0)
                    {
                        refreshed = true; // someone else refreshed already
                    }
                    else
                    {
                        // A throwing refresh is treated as a failed one, so the finally block
                        // still releases the gate and the 401 path below handles the outcome.
                        try { refreshed = await RefreshAsync(ct).ConfigureAwait(false); }
                        catch (Exception) { refreshed = false; }
                    }
                }
                finally { _refreshGate.Release(); }

                // Retries once, reading Settings.Access again to pick up the new token.
                if (refreshed)
                    res = await PerformAsync(method, path, json, fields, files, Settings.Access, ct)
                        .ConfigureAwait(false);
                // Reached when the refresh failed, leaving res as the first 401, or when the retry
                // also got 401; blanking both tokens makes SignedIn false.
                if (res.Status == 401)
                {
                    Settings.ClearTokens();
                    throw new AuthException("Your BRINOVIA session expired. Please sign in again.");
                }
            }
            // Statuses other than 401, including other failures, are returned unchanged without
            // throwing.
            return res;
        }

        private Task<HttpResult> PerformAsync(string method, string path, JsonNode json,
            IList<KeyValuePair<string, string>> fields, IList<MultipartFile> files,
            string access, CancellationToken ct)
        {
            var auth = new Dictionary<string, string> { { "Authorization", "Bearer " + access } };
            // Any fields or files lead to PostMultipartAsync, which is not given the method or the
            // json argument; whichever of the pair is missing becomes an empty list.
            if (fields != null || files != null)
                return Client.PostMultipartAsync(path, fields ?? new List<KeyValuePair<string, string>>(),
                    files ?? new List<MultipartFile>(), auth, ct);
            // Without JSON the request goes out with no body and no content type.
            if (json == null) return Client.SendAsync(method, path, auth, null, null, ct);
            if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                return Client.PostJsonAsync(path, json, auth, ct);
            // Methods other than POST get the JSON serialized to UTF-8 bytes with an
            // application/json content type.
            return Client.SendAsync(method, path, auth, J.Utf8(json), "application/json", ct);
        }

        private void StoreTokens(HttpResult res, string email)
        {
            JsonNode data = res.Json;
            // Accepts either key spelling for each token.
            string access = J.Str(J.Pick(data, "access", "access_token"));
            string refresh = J.Str(J.Pick(data, "refresh", "refresh_token"));
            if (access.Length == 0)
                throw new AuthException("Unexpected response from server (no access token)");

            string cookieName = null;
            var cookies = res.Cookies();
            // Any cookie whose name ends in "refresh_token" sets the cookie name used on later
            // refreshes. Its value is used only when the JSON body had no refresh token, and with
            // several matches the last one wins.
            foreach (var kv in cookies)
            {
                if (kv.Key.EndsWith("refresh_token"))
                {
                    cookieName = kv.Key;
                    if (refresh.Length == 0 && kv.Value.Length > 0) refresh = kv.Value;
                }
            }
            // SetTokens keeps the old refresh token and cookie name when the new ones are empty,
            // and keeps the stored email when email is null.
            Settings.SetTokens(access, refresh, email, cookieName);
        }
    }
}
