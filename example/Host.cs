// The host's part: lays out the game folder, loads the plug-in as the loader does and starts a game session as host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Example
{
    public class Options
    {
        public const string Usage = "usage: Example --game DIR [--port N] [--client] [--name NAME]";
        public string Game = "game", Name = "Host";
        public int Port = 7777;
        public bool Client;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // `Value` moves `i` past the option's value, and an option at the end of the
                // arguments throws.
                string Value() => ++i < args.Length ? args[i] : throw new ArgumentException(args[i - 1] + " needs a value");
                switch (args[i])
                {
                    case "--game": o.Game = Value(); break;
                    // Ports 0 to 65535 are accepted, and 0 makes the host play offline.
                    case "--port": o.Port = int.TryParse(Value(), out int p) && p >= 0 && p < 65536 ? p : throw new ArgumentException("bad port"); break;
                    case "--client": o.Client = true; break;
                    case "--name": o.Name = Value(); break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            // A client is called "Client" unless `--name` appears anywhere in the arguments.
            if (o.Client && Array.IndexOf(args, "--name") < 0) o.Name = "Client";
            return o;
        }
    }

    public partial class Host : IDisposable
    {
        public const float Step = .02f; // 50 frames per game second
        public const string SaveFile = "SaveFile1";
        public readonly Options Options;
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        public PlayerControllerB Player { get; private set; }
        public StartOfRound Round { get; private set; }
        /// <summary>
        /// Every report and echoed line goes here; `Run` flushes it after each command.
        /// </summary>
        readonly TextWriter output;
        /// <summary>
        /// The engine log handler in place before this host, restored by `Dispose`.
        /// </summary>
        readonly Action<string> previousLog;

        public Host(Options options, TextWriter output)
        {
            Options = options; this.output = output;
            previousLog = EngineLoop.Log;
            EngineLoop.Log = Print;
            // The plug-in's lines: ManualLogSource prints them on the console itself.
            ManualLogSource.Sink = line => { Logged(line); if (!ReferenceEquals(output, Console.Out)) Print(line); };
            // The game folder is resolved once against the current directory, and every path below
            // derives from it.
            string game = Path.GetFullPath(options.Game);
            Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
            Paths.ConfigPath = Paths.PluginPath = null;
            ES3.SaveFolder = Path.Combine(game, "Saves");
            // Before the plug-in's handlers: a level is built before the plug-in looks at it.
            SceneManager.sceneLoaded += Build;
            // Input actions exist before any plug-in loads, and the gym assembly loads after the
            // other mods.
            AddActions();
            var gym = LayOut();
            // Other mods' assemblies in the plug-in folder load first, so the gym finds what it looks up by name.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                if (Path.GetFileName(dll) != "CompanyGym.dll") LoadPlugins(Assembly.LoadFrom(dll));
            LoadPlugins(gym);
            // One frame runs the plug-ins' `Start` before the session and its players exist.
            Frames(1);
            StartSession();
            Frames(5);
        }

        void Print(string line) => output.WriteLine(line);

        public void Frames(int count)
        {
            // Each frame advances the engine by `Step`, so a count of frames fixes game time: 50
            // frames is one second.
            for (int i = 0; i < count; i++) { Pace(); EngineLoop.Frame(Step); Sync(); }
        }

        // The game's project-wide input actions.
        static void AddActions()
        {
            var a = InputSystem.actions;
            // Move and Look have no bindings, and `Walk` feeds Move directly.
            a.AddAction("Move", InputActionType.Value);
            a.AddAction("Look", InputActionType.Value);
            foreach (var (name, key) in new[] { ("Sprint", "leftShift"), ("Jump", "space"), ("Crouch", "leftCtrl"), ("Interact", "e"), ("Discard", "g"),
                ("OpenMenu", "escape"), ("OpenChat", "slash"), ("SubmitChat", "enter") })
                a.AddAction(name, InputActionType.Button, "<Keyboard>/" + key);
        }

        // BepInEx/plugins/CompanyGym/ with the built plug-in and its Radio/ folder; the config and save folders.
        Assembly LayOut()
        {
            string folder = Path.Combine(Paths.PluginPath, "CompanyGym"), dll = Path.Combine(folder, "CompanyGym.dll");
            Directory.CreateDirectory(Path.Combine(folder, "Radio"));
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(ES3.SaveFolder);
            // A loader loads each plug-in once: a process that already has it (the tests) keeps that copy.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "CompanyGym");
            // A missing `CompanyGym` assembly is not an error here; the file in the plug-in folder
            // is loaded at the end instead.
            try { loaded ??= Assembly.Load("CompanyGym"); } catch (FileNotFoundException) { }
            // The dll and its Radio sounds are taken from beside the loaded assembly, or from
            // `plugin` under the program folder.
            string from = loaded != null ? Path.GetDirectoryName(loaded.Location) : Path.Combine(AppContext.BaseDirectory, "plugin");
            Copy(Path.Combine(from, "CompanyGym.dll"), dll);
            foreach (var ogg in Directory.GetFiles(Path.Combine(from, "Radio"), "*.ogg")) Copy(ogg, Path.Combine(folder, "Radio", Path.GetFileName(ogg)));
            // The copy already in the process wins over the laid-out file.
            return loaded ?? Assembly.LoadFrom(dll);
        }

        static void Copy(string from, string to)
        {
            // Only a missing target, a different write time or a different length triggers a copy,
            // which overwrites the target.
            if (!File.Exists(to) || File.GetLastWriteTimeUtc(from) != File.GetLastWriteTimeUtc(to) || new FileInfo(from).Length != new FileInfo(to).Length)
                File.Copy(from, to, true);
        }

        // As the loader: every BaseUnityPlugin marked [BepInPlugin] gets a GameObject and is added to it (Awake now, Start next frame).
        void LoadPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                {
                    // Each plug-in gets its own GameObject named by its GUID and is registered
                    // with the chainloader.
                    var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(type);
                    Chainloader.Register(plugin);
                    Plugins.Add(plugin);
                }
        }

        static T Make<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            // `false` keeps the local pose, so the new object sits at its parent's origin.
            if (parent) go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        // Host on 127.0.0.1 (port 0: offline) or join one as a client, the round with its players, and the game's managers.
        void StartSession()
        {
            var network = Make<NetworkManager>("NetworkManager");
            // A failed host or join first undoes the constructor's hooks through `Dispose`, then
            // throws.
            if (Options.Client ? !Join(network) : !network.StartHost(Options.Port))
            { Dispose(); throw new IOException(Options.Client ? "No host on 127.0.0.1:" + Options.Port + "." : "Port " + Options.Port + " is busy."); }
            Print(Options.Client ? "Joined 127.0.0.1:" + Options.Port + " as client " + network.LocalClientId + "." : Options.Port == 0 ? "Hosting offline." : "Hosting on 127.0.0.1:" + Options.Port + ".");
            var manager = Make<GameNetworkManager>("GameNetworkManager");
            manager.currentSaveFileName = SaveFile;
            var roundObject = new GameObject("StartOfRound");
            roundObject.transform.position = ShipAt;
            roundObject.AddComponent<NetworkObject>();
            Round = roundObject.AddComponent<StartOfRound>();
            // The 0.2 m thick floor is centred 0.1 m down, so its top is level with the elevator's
            // origin.
            Box("Ship floor", Round.elevatorTransform, new Vector3(0, -.1f, 0), new Vector3(14, .2f, 30), "Room");
            var lever = Make<StartMatchLever>("Start lever", Round.elevatorTransform);
            lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
            lever.triggerScript.hoverIcon = new Sprite { name = "Hand icon" };
            // The start lever is present but cannot be used.
            lever.triggerScript.interactable = false;
            // Four player slots as the game keeps them; the host's is the first, a client's its own, the others wait unused.
            int local = SlotOf(network.LocalClientId);
            var players = new PlayerControllerB[4];
            // All four slots are built, and only the local one is controlled and has a live
            // camera.
            for (int i = 0; i < players.Length; i++) players[i] = MakePlayer(i, local);
            Player = manager.localPlayerController = players[local];
            Player.actualClientId = network.LocalClientId;
            Round.allPlayerScripts = players;
            // A saved day count is read before the round object spawns.
            if (ES3.KeyExists("DaysPlayed", SaveFile)) Round.daysPlayed = ES3.Load<int>("DaysPlayed", SaveFile);
            roundObject.GetComponent<NetworkObject>().Spawn();
            AddLooks();
            Make<RoundManager>("RoundManager");
            Make<SoundManager>("SoundManager");
            Make<IngamePlayerSettings>("IngamePlayerSettings");
            Make<ShipBuildModeManager>("ShipBuildModeManager");
            Make<QuickMenuManager>("QuickMenuManager");
            Make<Canvas>("HUD").gameObject.AddComponent<HUDManager>();
            Make<Camera>("UICamera");
            Bind(network);
            BindHits(network);
        }

        PlayerControllerB MakePlayer(int slot, int local)
        {
            var go = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
            // Unused slots are parked under the ship, 50 m plus 5 m per slot down: slot 2 sits 60
            // m below.
            go.transform.position = slot == local ? SpawnOf(slot) : ShipAt + new Vector3(0, -50 - slot * 5, 0);
            go.transform.rotation = Quaternion.Euler(0, 90, 0);
            go.AddComponent<NetworkObject>();
            var p = go.AddComponent<PlayerControllerB>();
            // Both ids equal the slot here; `StartSession` then sets the local player's real
            // client id.
            p.actualClientId = p.playerClientId = (ulong)slot;
            p.playerUsername = slot == local ? Options.Name : "Player #" + slot;
            p.isPlayerControlled = slot == local;
            p.gameplayCamera.enabled = slot == local;
            Rig(p.thisPlayerModel, p.transform);
            go.GetComponent<NetworkObject>().Spawn();
            return p;
        }

        public void Dispose()
        {
            // Undoes the constructor's and `AddLooks`'s hooks and restores the earlier engine log
            // handler.
            SceneManager.sceneLoaded -= Build;
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= Drawn;
            EngineLoop.Reset();
            ManualLogSource.Sink = null;
            EngineLoop.Log = previousLog;
        }
    }
}
