/*
 * Stores one file per user in an "authentication" folder under the working directory and checks
 * login secrets against it. Authenticate either registers an unknown name, writing a salted PBKDF2
 * hash and a new numeric id, or verifies an existing file's first line and returns its stored id.
 * A first line without a colon is treated as a plain SHA-512 of the secret and is rewritten in the
 * salted form after a successful match. The lazily built Users cache of file names is shared with
 * DoesUserExist and grows with each registration.
 */
using GameShared;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Timers;
using VikingEngine;

namespace Server.Modules
{
    static class AuthenticationModule
    {
        /// <summary>
        /// Resolved once, when the class is first used, from the working directory at that moment.
        /// </summary>
        static DirectoryInfo authenticationDir = new DirectoryInfo(Environment.CurrentDirectory).SubDir("authentication");

        private static List<string> _users;
        /// <summary>
        /// Filled from the directory listing on first access only; after that, new names enter it
        /// only through the Add in Authenticate.
        /// </summary>
        private static List<string> Users
        {
            get
            {
                if(_users == null)
                {
                    _users = new List<string>();
                    foreach (FileInfo file in authenticationDir.GetFiles())
                    {
                        _users.Add(file.Name);
                    }
                }

                return _users;
            }
        }

        private static bool IsInsideAuthenticationDir(FileInfo file)
        {
            // Both paths go through GetFullPath and trailing separators are trimmed from the
            // folder path, so a name whose resolved file lands outside the folder or in a
            // subfolder has a different parent and fails the ordinal comparison.
            var dir = Path.GetFullPath(authenticationDir.FullName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var parent = Path.GetDirectoryName(Path.GetFullPath(file.FullName));
            return string.Equals(parent, dir, StringComparison.Ordinal);
        }

        /// <summary>"salt:hash", the hash a salted PBKDF2 of the secret; files from before it hold the secret's plain SHA-512.</summary>
        private static string HashPassword(string password, byte[] salt)
        {
            // The result is the 16-byte salt as 32 lowercase hex characters, a colon, then the
            // 64-byte derived key as 128 hex characters; verification recomputes this whole string
            // with the stored salt and compares the text.
            return Convert.ToHexStringLower(salt) + ":" + Convert.ToHexStringLower(Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA512, 64));
        }

        public static bool DoesUserExist(string name)
        {
            return Users.Any(n => n.ToLower() == name.ToLower());
        }

        /// <summary>
        /// Synchronized runs calls one at a time, so two registrations on different threads cannot
        /// both read the same file count for their id.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static JObject Authenticate(JObject data)
        {
            var (good_format, username, password) = JsonHelper.Json.Unmake<string, string>(data, "username", "secret");
            if(good_format && !string.IsNullOrEmpty(username))
            {
                if (!authenticationDir.Exists)
                {
                    authenticationDir.Create();
                }
                authenticationDir.Refresh();

                // The lookup ignores case, so an account stored as "Alpha" matches a login as
                // "alpha"; the stored file name then replaces the supplied username in the result.
                var file = authenticationDir.GetFiles().FirstOrDefault(f => f.Name.ToLower() == username.ToLower());
                if (file == null)
                {
                    file = authenticationDir.SubFile(username);
                    if (!IsInsideAuthenticationDir(file))
                    {
                        return JsonHelper.Json.Make("success", false, "id", -1, "username", username);
                    }
                    // Ids come from the number of files already present: with three files stored,
                    // the new user gets id 4.
                    int id = authenticationDir.GetFiles().Length + 1;
                    Users.Add(username);

                    File.WriteAllText(file.FullName, $"{HashPassword(password, RandomNumberGenerator.GetBytes(16))}\n{id}");
                    return JsonHelper.Json.Make("success", true, "id", id, "username", username);
                }

                username = file.Name;

                var passwordAndId = File.ReadAllText(file.FullName);
                var split = passwordAndId.Split('\n');
                var salted = split[0].Split(':');
                // The first line is either "salt:hash", recomputed here with the stored salt, or
                // an unsalted SHA-512 of the secret; a mismatch falls through to the failure
                // result.
                if (split[0] == (salted.Length == 2 ? HashPassword(password, Convert.FromHexString(salted[0])) : password.CalculateSHA512()))
                {
                    // A match in the unsalted format is rewritten with a fresh salt and the same
                    // id, so the next login takes the salted path.
                    if (salted.Length != 2) File.WriteAllText(file.FullName, $"{HashPassword(password, RandomNumberGenerator.GetBytes(16))}\n{split[1]}");
                    return JsonHelper.Json.Make("success", true, "id", Int32.Parse(split[1]), "username", username);
                }
            }
            return JsonHelper.Json.Make("success", false, "id", -1, "username", username);
        }
    }
}
