/*
 * Saves and loads each player's data as JSON text in a "storage" folder, one file per numeric user
 * id. SaveUser writes the whole incoming object, user_id included. LoadUser returns that object
 * with a user_exists flag added, or an object holding only user_exists false when the id is
 * unreadable or no file exists.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameShared;
using VikingEngine;

namespace Server.Modules
{
    public static class StorageModule
    {
        static DirectoryInfo storageDir = new DirectoryInfo(Environment.CurrentDirectory).SubDir("storage");

        public static void SaveUser(JObject json)
        {
            var (good_input, user_id) = JsonHelper.Json.Unmake<int>(json, "user_id");
            if (good_input)
            {

                if (!storageDir.Exists)
                {
                    storageDir.Create();
                    storageDir.Refresh();
                }

                // Each save replaces the previous file for that id entirely.
                var file = storageDir.SubFile(user_id.ToString());
                File.WriteAllText(file.FullName, json.ToString());
            }
        }

        public static JObject LoadUser(JObject json)
        {
            // This reads the key "id", while SaveUser reads "user_id", so load requests must be
            // built with "id".
            var (good_input, user_id) = JsonHelper.Json.Unmake<int>(json, "id");

            if(good_input)
            {
                var file = storageDir.SubFile(user_id.ToString());
                if(file.Exists)
                {
                    JObject data = JsonHelper.Json.Make(File.ReadAllText(file.FullName));
                    data.Add("user_exists", JToken.FromObject(true));
                    return data;
                }
            }

            return JsonHelper.Json.Make("user_exists", false);
        }
    }
}
