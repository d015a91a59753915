/*
 * Keeps a device id and access token in one per-user file under the roaming application-data
 * folder, sealed with DPAPI for the current Windows user. Save stores both values as a JSON
 * object; LoadToken unseals and parses that object and returns only the token; Clear deletes the
 * file. All three take the same lock, so these calls run one at a time within the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OneNoteWechat.Inbox
{
    /// <summary>Persists the device identity + access token for INBOX pull/ack sync.</summary>
    public static class CredentialStore
    {
        private static readonly object _gate = new object();

        /// <summary>
        /// Creates the folder on every access, so the first Save works on a fresh profile.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private static string FilePath
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "OneNoteWechat");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "credentials.dat");
            }
        }

        /// <summary>
        /// Saves the device id and access token, DPAPI-sealed for the current user.
        /// </summary>
        public static void Save(string deviceId, string accessToken)
        {
            lock (_gate)
            {
                // A null argument is written as a JSON null.
                var json = new JavaScriptSerializer().Serialize(new Dictionary<string, string>
                {
                    { "deviceId", deviceId }, { "accessToken", accessToken }
                });
                // No extra entropy is passed, so any process running as the same user can unseal
                // this file, and other users cannot.
                var sealed_ = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                // Replaces the whole file, so the previous device id and token are gone.
                File.WriteAllBytes(FilePath, sealed_);
            }
        }

        /// <summary>Returns the stored access token, or null when unbound or unreadable.</summary>
        public static string LoadToken()
        {
            lock (_gate)
            {
                try
                {
                    if (!File.Exists(FilePath))
                        return null;
                    var plain = ProtectedData.Unprotect(
                        File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                    var map = new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(plain));
                    string token;
                    // A missing key, or an empty or null token, yields null. Callers therefore
                    // treat an empty token the same as being unbound.
                    return map != null && map.TryGetValue("accessToken", out token) && !string.IsNullOrEmpty(token)
                        ? token
                        : null;
                }
                catch
                {
                    // Corrupt bytes, a file sealed by another user, or malformed JSON all come
                    // back as null, so callers see "unbound" instead of an exception.
                    return null;
                }
            }
        }

        public static void Clear()
        {
            lock (_gate)
            {
                // A failed delete is swallowed, so the file can outlive Clear.
                try { if (File.Exists(FilePath)) File.Delete(FilePath); }
                catch { /* best effort */ }
            }
        }
    }
}
