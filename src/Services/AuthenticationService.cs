/*
 * Obtains access tokens through MSAL for four kinds of identity: a signed-in user, the machine's
 * system-assigned managed identity, and a service principal holding either a client secret or a
 * PEM certificate. User sign-in and logout each build the same public client and attach a cache
 * that CreateCacheHelperAsync persists to disk, so accounts and tokens carry over between runs.
 * Cached accounts are tried silently first, with GetSelectedAccount choosing among several, and
 * sign-in in the system browser is the fallback. The managed identity and service principal paths
 * register no persisted cache and first rewrite the requested user scopes into resource or
 * .default form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using ezsshShared.Services;
using AppConfig = Microsoft.Identity.Client.AppConfig;

namespace ezssh.Services;

public static class AuthenticationService
{
    /// <summary>
    /// Read once, when the class is first used, so changing the variable later in the same process
    /// has no effect. Every authority below is this host plus "/common" or a tenant id. An empty
    /// variable is kept as it is, because ?? only replaces null.
    /// </summary>
    private static readonly string AuthorityHost = Environment.GetEnvironmentVariable("EZSSH_AUTHORITY_HOST") ?? "https://login.microsoftonline.com";

    /// <summary>
    /// Builds a new public client on every call, so the persisted cache has to be attached again
    /// each time before accounts are read. userName picks among cached accounts, and an empty value
    /// means "the only one, or ask". Only MsalUiRequiredException is handled; any other failure
    /// reaches the caller.
    /// </summary>
    public static async Task<AuthenticationResult> GetTokenAsync(string userName, string[] scopes)
    {
        // The "/common" authority accepts accounts from any tenant, and true asks MSAL to validate
        // the authority. The loopback redirect URI is where MSAL listens for the browser's reply
        // during interactive sign-in.
        var app = PublicClientApplicationBuilder.Create("<client-id>")
            .WithAuthority($"{AuthorityHost}/common", true)
            .WithRedirectUri("http://localhost:6969")
            .Build();
        
        // Registering before GetAccountsAsync is what makes accounts from earlier runs visible.
        // Without it the new client's in-memory cache starts empty and every call would go to the
        // browser.
        var cacheHelper = await CreateCacheHelperAsync().ConfigureAwait(false);
        cacheHelper.RegisterCache(app.UserTokenCache);

        var accounts = await app.GetAccountsAsync();
        AuthenticationResult result;
        if (accounts.Any())
        {
            // This may block on console input when several accounts are cached. It returns null
            // when userName matches no cached account, the user types x, or input ends.
            var selectedAccount = GetSelectedAccount(accounts.ToList(), userName);

            try
            {
                // Serves a cached token, or renews it with the stored refresh token, without
                // opening a browser.
                result = await app.AcquireTokenSilent(scopes, selectedAccount)
                    .ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                // This interactive sign-in is not tied to the selected account, so the user may
                // sign in as anyone. The new account is then written to the persisted cache.
                result = await app.AcquireTokenInteractive(scopes)
                    .WithSystemWebViewOptions(CreateSystemWebViewOptions())
                    .ExecuteAsync();
            }
        }
        else
        {
            // No cached accounts, for example on first use or after every account was logged out,
            // leaves the browser as the only route.
            result = await app.AcquireTokenInteractive(scopes)
                .WithSystemWebViewOptions(CreateSystemWebViewOptions())
                .ExecuteAsync();
        }

        return result;
    }
    
    /// <summary>
    /// Works only where the host provides a system-assigned managed identity. No user and no
    /// persisted cache are involved.
    /// </summary>
    public static async Task<AuthenticationResult> GetTokenWithMsiAsync(string[] scopes)
    {
        var app = ManagedIdentityApplicationBuilder.Create(AppConfig.ManagedIdentityId.SystemAssigned)
            .Build();
            
        // MSI uses resource-based scope (without /user_impersonation)
        var resource = GetResourceFromScope(scopes[0]);
        // Only scopes[0] is used, and an empty array throws IndexOutOfRangeException before any
        // request. Managed identity takes a resource, not a scope, so "res/user_impersonation" is
        // sent as "res".
        return await app.AcquireTokenForManagedIdentity(resource)
            .ExecuteAsync();
    }
    
    /// <summary>
    /// Client-credentials flow with a secret. The authority names the given tenant rather than
    /// "/common", and tokens are issued to the application itself, not to a user.
    /// </summary>
    public static async Task<AuthenticationResult> GetTokenWithServicePrincipalSecretAsync(
        string appId, 
        string clientSecret, 
        string tenantId, 
        string[] scopes)
    {
        var app = ConfidentialClientApplicationBuilder.Create(appId)
            .WithClientSecret(clientSecret)
            .WithAuthority($"{AuthorityHost}/{tenantId}", true)
            .Build();

        // Service principal uses .default scopes
        var clientScopes = GetClientScopes(scopes);
        // App-only tokens take each resource's .default scope rather than the delegated one;
        // GetClientScopes does the mapping.
        return await app.AcquireTokenForClient(clientScopes)
            .ExecuteAsync();
    }
    
    /// <summary>
    /// Same flow as the secret variant, but the application proves its identity with a certificate
    /// and its private key.
    /// </summary>
    public static async Task<AuthenticationResult> GetTokenWithServicePrincipalCertAsync(
        string appId, 
        string certificatePath, 
        string tenantId, 
        string[] scopes)
    {
        // Given a single path, CreateFromPemFile reads both the certificate and its private key
        // from that file, so the PEM must hold both. A missing file or key throws here, before any
        // network call.
        var cert = X509Certificate2.CreateFromPemFile(certificatePath);
        
        var app = ConfidentialClientApplicationBuilder.Create(appId)
            .WithCertificate(cert)
            .WithAuthority($"{AuthorityHost}/{tenantId}", true)
            .Build();

        // Service principal uses .default scopes
        var clientScopes = GetClientScopes(scopes);
        return await app.AcquireTokenForClient(clientScopes)
            .ExecuteAsync();
    }

    /// <summary>
    /// Removes accounts and their tokens from the persisted cache only; tokens already issued are
    /// not revoked on the server.
    /// </summary>
    public static async Task Logout(string userName)
    {
        // Uses the same client id, authority and cache file as GetTokenAsync, so the accounts it
        // looks for are the ones sign-in stored.
        var app = PublicClientApplicationBuilder.Create("<client-id>")
            .WithAuthority($"{AuthorityHost}/common", true)
            .WithRedirectUri("http://localhost:6969")
            .Build();
        
        var cacheHelper = await CreateCacheHelperAsync().ConfigureAwait(false);
        cacheHelper.RegisterCache(app.UserTokenCache);
        var accounts = (await app.GetAccountsAsync()).ToList();

        // If specific user requested, find and remove only that account
        if (!string.IsNullOrWhiteSpace(userName))
        {
            // Matches user names without regard to case, as GetSelectedAccount does. When nothing
            // matches, the method returns without printing anything.
            var account = accounts.FirstOrDefault(i => i.Username.Equals(userName, StringComparison.InvariantCultureIgnoreCase));
            if (account != null)
            {
                // Because the persisted cache is registered, the removal is written to the cache
                // file and still holds on later runs.
                await app.RemoveAsync(account).ConfigureAwait(false);
                Console.WriteLine($"Successfully logged out user: {userName}");
            }
        }
        else
        {
            // No specific user, remove all accounts
            foreach (var account in accounts)
            {
                // With no user named, every cached account is removed with one message each; an
                // empty cache prints nothing.
                await app.RemoveAsync(account).ConfigureAwait(false);
                Console.WriteLine($"Successfully logged out user: {account.Username}");
            }
        }
    }

    /// <summary>
    /// Handles selection of a given account.
    /// </summary>
    /// <param name="userName">User Name</param>
    private static IAccount GetSelectedAccount(List<IAccount> accounts, string userName)
    {
        // Selects account already provided
        if (!string.IsNullOrWhiteSpace(userName)) return accounts.FirstOrDefault(i => i.Username.Equals(userName, StringComparison.InvariantCultureIgnoreCase));
        
        // If only one account, just select the account.
        if (accounts.Count == 1) return accounts.FirstOrDefault();
        
        // Let user select account with multiple.
        Console.WriteLine("Multiple accounts found, please select an account.");
        // The printed numbers are zero-based list positions, so the number typed maps straight to
        // accounts[i].
        for (var i = 0; i < accounts.Count; i++)
        {
            Console.WriteLine($"Press {i} to select {accounts[i].Username}");
        }

        Console.WriteLine("Press x to login with another account.");
        
        // Repeats until it gets a valid index, x, or end of input; an invalid answer never falls
        // back to a default account.
        while(true)
        {
            // ReadLine returns null once standard input is exhausted, for example when it is
            // redirected. Trim lets " 1 " count as 1.
            var answer = Console.ReadLine()?.Trim();

            // Null tells GetTokenAsync to go to interactive sign-in; end of input answers like x.
            if (answer == null || answer.Equals("x", StringComparison.InvariantCultureIgnoreCase)) return null;
            try {
                // int.Parse throws FormatException for input such as "a" and OverflowException for
                // numbers beyond int's range, and the empty catch swallows both so the prompt
                // repeats. Negative numbers parse but fail the range check.
                var acctNum = int.Parse(answer);

                // If a valid selection return it
                if (acctNum >= 0 && acctNum < accounts.Count) return accounts[acctNum];
            } catch {
                // Print a message if the user's input is not a number and the loop continues
            }

            // Reached for both unparseable and out-of-range answers. With three accounts it reads
            // "a number between 0-2".
            Console.WriteLine($"Unable to parse '{answer}' please make sure it is a number between 0-{accounts.Count-1} or 'x'");
        }
    }

    /// <summary>
    /// Supplies the HTML that the loopback listener returns to the browser once the redirect
    /// arrives, one page for success and one for an error. Only the interactive calls in
    /// GetTokenAsync use it.
    /// </summary>
    private static SystemWebViewOptions CreateSystemWebViewOptions()
    {
        return new SystemWebViewOptions()
        {
            HtmlMessageSuccess = """
                                  <!DOCTYPE html>
                                  <html lang="en">
                                  <head>
                                      <meta charset="UTF-8" />
                                      <meta name="viewport" content="width=device-width, initial-scale=1.0" />
                                      <title>Authentication Complete</title>
                                      <style>
                                          body {
                                              margin: 0;
                                              padding: 0;
                                              font-family: 'Segoe UI', Arial, sans-serif;
                                              background-color: #f4f6f9;
                                              display: flex;
                                              justify-content: center;
                                              align-items: center;
                                              min-height: 100vh;
                                          }
                                          .container {
                                              text-align: center;
                                              background-color: #ffffff;
                                              border-radius: 12px;
                                              box-shadow: 0 4px 24px rgba(0, 0, 0, 0.10);
                                              max-width: 480px;
                                              width: 90%;
                                              overflow: hidden;
                                          }
                                          .header {
                                              background-color: #162438;
                                              padding: 32px 24px;
                                          }
                                          .header img {
                                              max-width: 220px;
                                              height: auto;
                                          }
                                          .content {
                                              padding: 40px 32px;
                                          }
                                          .checkmark {
                                              width: 64px;
                                              height: 64px;
                                              margin: 0 auto 20px;
                                          }
                                          .checkmark circle {
                                              fill: #25ABE1;
                                          }
                                          .checkmark path {
                                              stroke: #ffffff;
                                              stroke-width: 3;
                                              fill: none;
                                              stroke-linecap: round;
                                              stroke-linejoin: round;
                                          }
                                          h1 {
                                              color: #162438;
                                              font-size: 22px;
                                              margin: 0 0 12px 0;
                                          }
                                          p {
                                              color: #555555;
                                              font-size: 15px;
                                              line-height: 1.5;
                                              margin: 0;
                                          }
                                          .footer {
                                              background-color: #162438;
                                              padding: 16px 24px;
                                          }
                                          .footer a {
                                              color: #ffffff;
                                              font-size: 12px;
                                              text-decoration: none;
                                              font-family: 'Segoe UI', Arial, sans-serif;
                                          }
                                      </style>
                                  </head>
                                  <body>
                                      <div class="container">
                                          <div class="header">
                                              <img src="https://logos.example/logos/long-white.png" alt="Cyretro Logo" />
                                          </div>
                                          <div class="content">
                                              <svg class="checkmark" viewBox="0 0 64 64" xmlns="http://www.w3.org/2000/svg">
                                                  <circle cx="32" cy="32" r="30" />
                                                  <path d="M20 33 L28 41 L44 25" />
                                              </svg>
                                              <h1>Authentication Successful</h1>
                                              <p>You have been successfully authenticated.<br />You can safely close this page and return to the application.</p>
                                          </div>
                                          <div class="footer">
                                              <a href="https://www.vendor.example">&copy; Cyretro Security Inc. All Rights Reserved.</a>
                                          </div>
                                      </div>
                                  </body>
                                  </html>
                                  """,
            HtmlMessageError = """
                               <!DOCTYPE html>
                               <html lang="en">
                               <head>
                                   <meta charset="UTF-8" />
                                   <meta name="viewport" content="width=device-width, initial-scale=1.0" />
                                   <title>Authentication Error</title>
                                   <style>
                                       body {
                                           margin: 0;
                                           padding: 0;
                                           font-family: 'Segoe UI', Arial, sans-serif;
                                           background-color: #f4f6f9;
                                           display: flex;
                                           justify-content: center;
                                           align-items: center;
                                           min-height: 100vh;
                                       }
                                       .container {
                                           text-align: center;
                                           background-color: #ffffff;
                                           border-radius: 12px;
                                           box-shadow: 0 4px 24px rgba(0, 0, 0, 0.10);
                                           max-width: 480px;
                                           width: 90%;
                                           overflow: hidden;
                                       }
                                       .header {
                                           background-color: #162438;
                                           padding: 32px 24px;
                                       }
                                       .header img {
                                           max-width: 220px;
                                           height: auto;
                                       }
                                       .content {
                                           padding: 40px 32px;
                                       }
                                       .error-icon {
                                           width: 64px;
                                           height: 64px;
                                           margin: 0 auto 20px;
                                       }
                                       .error-icon circle {
                                           fill: #e74c3c;
                                       }
                                       .error-icon line {
                                           stroke: #ffffff;
                                           stroke-width: 3;
                                           stroke-linecap: round;
                                       }
                                       h1 {
                                           color: #162438;
                                           font-size: 22px;
                                           margin: 0 0 12px 0;
                                       }
                                       p {
                                           color: #555555;
                                           font-size: 15px;
                                           line-height: 1.5;
                                           margin: 0;
                                       }
                                       .footer {
                                           background-color: #162438;
                                           padding: 16px 24px;
                                       }
                                       .footer a {
                                           color: #ffffff;
                                           font-size: 12px;
                                           text-decoration: none;
                                           font-family: 'Segoe UI', Arial, sans-serif;
                                       }
                                   </style>
                               </head>
                               <body>
                                   <div class="container">
                                       <div class="header">
                                           <img src="https://logos.example/logos/long-white.png" alt="Cyretro Logo" />
                                       </div>
                                       <div class="content">
                                           <svg class="error-icon" viewBox="0 0 64 64" xmlns="http://www.w3.org/2000/svg">
                                               <circle cx="32" cy="32" r="30" />
                                               <line x1="22" y1="22" x2="42" y2="42" />
                                               <line x1="42" y1="22" x2="22" y2="42" />
                                           </svg>
                                           <h1>Authentication Failed</h1>
                                           <p>An error occurred during authentication.<br />Please close this page and try again.</p>
                                       </div>
                                       <div class="footer">
                                           <a href="https://www.vendor.example">&copy; Cyretro Security Inc. All Rights Reserved.</a>
                                       </div>
                                   </div>
                               </body>
                               </html>
                               """
        };
    }

    /// <summary>
    /// Cuts at the last slash: "res/user_impersonation" gives "res", and "a/b/c" gives "a/b". A
    /// scope with no slash, or whose only slash is its first character, comes back unchanged,
    /// because lastSlash must be above zero.
    /// </summary>
    private static string GetResourceFromScope(string scope)
    {
        // Extract resource from "resource/user_impersonation" -> "resource"
        var lastSlash = scope.LastIndexOf('/');
        return lastSlash > 0 ? scope[..lastSlash] : scope;
    }

    /// <summary>
    /// Maps each scope the same way and appends "/.default". "res/user_impersonation" and
    /// "res/.default" both give "res/.default", and a bare "res" also gives "res/.default".
    /// Distinct then merges these, so two scopes on one resource become one entry, and an empty
    /// input gives an empty array.
    /// </summary>
    private static string[] GetClientScopes(string[] scopes)
    {
        return scopes.Select(s =>
        {
            var lastSlash = s.LastIndexOf('/');
            return lastSlash > 0 ? s[..lastSlash] + "/.default" : s + "/.default";
        }).Distinct().ToArray();
    }

    /// <summary>
    /// Builds the on-disk cache in the directory returned by FileService.CreateFilePath. It first
    /// asks for the Linux keyring and the macOS keychain, and any exception switches to a plain
    /// file on Linux, with a warning. An exception from the fallback itself is not caught and
    /// reaches the caller of GetTokenAsync or Logout.
    /// </summary>
    private static async Task<MsalCacheHelper> CreateCacheHelperAsync()
    {
        var cacheDirectory = FileService.CreateFilePath(string.Empty, "ezssh");
        try
        {
            // The Linux keyring entry is identified by schema name, collection, label and the two
            // attributes from AuthCacheConfig; on macOS, the service and account strings name the
            // keychain item.
            var storageProperties =
                new StorageCreationPropertiesBuilder("ezssh_msal_cache.dat", cacheDirectory)
                    .WithLinuxKeyring(
                        "com.ezssh.tokencache",
                        "default",
                        "MSAL token cache for ezssh apps.",
                        AuthCacheConfig.LinuxKeyRingAttr1,
                        AuthCacheConfig.LinuxKeyRingAttr2)
                    .WithMacKeyChain(
                        "msal_service",
                        "msal_account")
                    .Build();

            var msalCacheHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);
            // VerifyPersistence writes, reads back and clears a test entry. This makes an unusable
            // keyring fail here and take the fallback, instead of failing on the first token
            // write.
            msalCacheHelper.VerifyPersistence();

            return msalCacheHelper;
        }
        catch (Exception ex)
        {
            // Printed on every fallback, followed by the full exception, so the user sees where
            // tokens will now be kept in readable form.
            Console.WriteLine($"WARNING! Libsecret is not usable. Secrets will be stored in plaintext at {Path.Combine(cacheDirectory, "ezssh_msal_cache.dat")} !");
            Console.WriteLine("Libsecret exception: " + ex);

            // if can't find libsecret, force storing token in the clear to a local file
            var storageProperties =
                new StorageCreationPropertiesBuilder("ezssh_msal_cache.dat", cacheDirectory)
                    .WithLinuxUnprotectedFile()
                    .WithMacKeyChain(
                        "msal_service",
                        "msal_account")
                    .Build();

            // Uses the same file name and directory as the first attempt, so both ways share one
            // cache path.
            var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties).ConfigureAwait(false);
            cacheHelper.VerifyPersistence();

            return cacheHelper;
        }
    }
}
