// Stand-in for the plug-in maker's shared economy code (Galtavo.Economy): per-person wallets kept in the game's save file.
using System.Collections.Generic;
using GameNetcodeStuff;
using Newtonsoft.Json;
using UnityEngine;

namespace Galtavo.Economy
{
    public static class CrewWallet
    {
        const string SaveKey = "Galtavo.Economy.Wallets";
        static string loadedFile;
        static Dictionary<string, long> wallets = new Dictionary<string, long>();

        static CrewWallet() => EngineLoop.Resetting += () => { loadedFile = null; wallets = new Dictionary<string, long>(); };
        public static void Attach(GameObject host) { }

        // One identity per person, from the name the host gives the player; null while unknown, never "".
        public static string Key(PlayerControllerB p) => p && !string.IsNullOrEmpty(p.playerUsername) ? "player:" + p.playerUsername : null;

        public static long Balance(PlayerControllerB p) => Key(p) is string k && Load().TryGetValue(k, out long c) ? c : 0;

        public static bool TryPurchase(PlayerControllerB p, long cents, string saveKey, string saveJson)
        {
            string key = Key(p), file = File;
            if (key == null || cents < 0 || string.IsNullOrEmpty(file)) return false;
            var w = Load();
            long have = w.TryGetValue(key, out long c) ? c : 0;
            if (have < cents) return false;
            w[key] = have - cents;
            ES3.Save(SaveKey, JsonConvert.SerializeObject(w), file);
            ES3.Save(saveKey, saveJson, file);
            return true;
        }

        // Stand-in only: money in (stands for the shop plug-in's scrap payouts); saved when a save file is current.
        public static void Credit(PlayerControllerB p, long cents)
        {
            string key = Key(p);
            if (key == null) return;
            var w = Load();
            w[key] = System.Math.Max(0, (w.TryGetValue(key, out long c) ? c : 0) + cents);
            if (!string.IsNullOrEmpty(File)) ES3.Save(SaveKey, JsonConvert.SerializeObject(w), File);
        }

        static string File => GameNetworkManager.Instance ? GameNetworkManager.Instance.currentSaveFileName : null;

        // Balances are read from a save file the first time it is current; an unreadable record counts as empty.
        static Dictionary<string, long> Load()
        {
            string file = File ?? "";
            if (file == loadedFile) return wallets;
            loadedFile = file; wallets = new Dictionary<string, long>();
            try
            {
                if (file != "" && ES3.KeyExists(SaveKey, file))
                    foreach (var e in JsonConvert.DeserializeObject<Dictionary<string, long>>(ES3.Load<string>(SaveKey, file)) ?? wallets) wallets[e.Key] = System.Math.Max(0, e.Value);
            }
            catch (System.Exception) { wallets.Clear(); }
            return wallets;
        }
    }
}
