/*
 * Loads a player's saved gold, hit points, position and equipment when the player object starts,
 * and writes them back every 60 seconds and whenever Save is called. Start applies defaults first,
 * then Load reads storage on a worker thread and dispatches LoadUser back to the engine thread,
 * which applies the result and syncs the object. Save builds its JSON on the calling thread and
 * writes it on a worker thread, and it is gated by the loaded flag.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using GameShared;
using GameShared.Components;
using Server.Modules;
using VikingEngine;
using VikingEngine.Network.Components;

namespace Server
{
    class PlayerStorageHandler : Component
    {
        const float SaveInterval = 60f;
        readonly int databaseId;
        string token;
        Guid playerGuid;
        // saved only once the stored player is loaded, or known not to exist: else defaults would overwrite it
        bool loaded;

        readonly ServerGame game;

        /// <summary>
        /// Each access looks up PlayerStats on the game object again; all the stat properties below
        /// go through it.
        /// </summary>
        private PlayerStats Stats
        {
            get
            {
                return GameObject.GetComponent<PlayerStats>();
            }
        }

        private Vector2 Position
        {
            get
            {
                return GameObject.Transform.Position;
            }
            set
            {
                GameObject.Transform.Position = value;
            }
        }

        private int Gold
        {
            get
            {
                return Stats.Gold;
            }
            set
            {
                Stats.Gold = value;
            }
        }

        private int Hp
        {
            get
            {
                return Stats.Hp;
            }
            set
            {
                Stats.Hp = value;
            }
        }

        private string WeaponId
        {
            get
            {
                return Stats.WeaponId;
            }
            set
            {
                Stats.WeaponId = value;
            }
        }

        private string ArmorId
        {
            get
            {
                return Stats.ArmorId;
            }
            set
            {
                Stats.ArmorId = value;
            }
        }

        public PlayerStorageHandler(ServerGame game, int databaseId, string token, Guid playerGuid)
        {
            this.game = game;
            this.databaseId = databaseId;
            this.token = token;
            this.playerGuid = playerGuid;
        }

        public override void Start()
        {
            // Defaults are in place immediately, since the stored values only arrive later from a
            // worker thread.
            SetDefault();
            Load();
            this.StartCoroutine(SaveCoroutine());
        }

        private IEnumerator SaveCoroutine()
        {
            while(true)
            {
                yield return new WaitSeconds(SaveInterval);
                Save();
            }
        }

        public void Save()
        {
            if (!loaded) return;
            Console.WriteLine($"Saving Player {databaseId}");

            // Values are read here on the caller's thread, so the worker thread only writes an
            // object that is already built.
            var json = JsonHelper.Json.Make("user_id", databaseId, "gold", Gold, "hp", Hp, "pos_x", Position.X, "pos_y", Position.Y, "weapon_id", WeaponId, "armor_id", ArmorId);
            Engine.NewSafeThread(
                delegate
                {
                    StorageModule.SaveUser(json);
                }).Start();
        }

        public void Load()
        {
            Engine.NewSafeThread(delegate
            {
                var result = StorageModule.LoadUser(JsonHelper.Json.Make("id", databaseId));
                Engine.I.Dispatch(() => LoadUser(result));
            }).Start();
        }

        private void LoadUser(JObject data)
        {
            if (GameObject.Scene == null) return; // the player left before its load came back
            // The keys match those written by Save, so a file saved by this class parses back; hp
            // is read as an int.
            var (good_format, user_exists, gold, hp, x, y, weapon, armor) = JsonHelper.Json.Unmake<bool, int, int, float, float, string, string>(data, "user_exists", "gold", "hp", "pos_x", "pos_y", "weapon_id", "armor_id");

            if(user_exists && good_format)
            {
                Gold = gold;
                Position = new Vector2(x, y);
                WeaponId = weapon;
                ArmorId = armor;
                Hp = hp;
            } else
            {
                SetDefault();
            }
            // Loaded stays false only when the data did not parse and user_exists came back true;
            // in that case every Save keeps returning early and the stored file is left as it was.
            loaded = good_format || !user_exists;

            Sync();
        }

        private void SetDefault()
        {
            Gold = 0;
            Position = SharedGame.SpawnPoint;
            // A random level-1 weapon and armor are picked from the loaded content; RandomElement
            // receives key-value pairs, and only the key is kept.
            WeaponId = Rng.RandomElement(JsonContentLoader.JsonContent.Weapons.Where(w => w.Value.level == 1).ToArray()).Key;
            ArmorId = Rng.RandomElement(JsonContentLoader.JsonContent.Armors.Where(a => a.Value.level == 1).ToArray()).Key;
            Hp = Stats.MaxHp;
        }

        private void Sync()
        {
            game.net.Sync(GameObject);
        }
    }
}
