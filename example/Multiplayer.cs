// The game's part between host and client over the netcode stand-in's reserved "__standin/" names: each peer's player
// (the host relays), the ship's round from the host, scrap money into the host's wallets, and frames paced by the wall clock.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Galtavo.Economy;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example
{
    public partial class Host
    {
        const string PlayerMessage = "__standin/player", RoundMessage = "__standin/round", CreditMessage = "__standin/credit";
        readonly Stopwatch clock = Stopwatch.StartNew();
        double due;
        byte[] sentState, sentRound, pendingRound;
        float nextState, nextRound;

        static NetworkManager Network => NetworkManager.Singleton;
        // While a client is connected (on either side) the game runs by the wall clock, 50 frames a second, so that the peers keep step.
        public bool Paced => Options.Port != 0 && Network && Network.IsListening && (!Network.IsServer || Network.ConnectedClientsIds.Count > 1);
        // Player slots: the host is 0, clients take 1-3 by id.
        public static int SlotOf(ulong id) => id == 0 ? 0 : (int)((id - 1) % 3) + 1;
        Vector3 SpawnOf(int slot) => Spawn + new Vector3(0, 0, 2 * slot);

        void Pace()
        {
            if (!Paced) return;
            double now = clock.Elapsed.TotalSeconds;
            if (due < now - .1) due = now; // after a stall (a slow command), no burst of frames to catch up
            if (due > now) Thread.Sleep(TimeSpan.FromSeconds(due - now));
            due += Step;
        }

        // A client joins the host on 127.0.0.1 (retrying for 10 s while the host starts); port 0: a simulated host (tests).
        bool Join(NetworkManager network)
        {
            for (var waited = Stopwatch.StartNew(); !network.StartClient(Options.Port); Thread.Sleep(250))
                if (waited.Elapsed.TotalSeconds > 10) return false;
            return true;
        }

        void Bind(NetworkManager network)
        {
            var m = network.CustomMessagingManager;
            m.RegisterNamedMessageHandler(PlayerMessage, ReceivePlayer);
            m.RegisterNamedMessageHandler(RoundMessage, (sender, r) => { if (sender == NetworkManager.ServerClientId && !network.IsServer) pendingRound = Bytes(r); });
            m.RegisterNamedMessageHandler(CreditMessage, ReceiveCredit);
            network.OnClientConnectedCallback += Joined;
            network.OnClientDisconnectCallback += Left;
        }

        static byte[] Bytes(FastBufferReader r)
        {
            var b = new byte[r.Length - r.Position];
            for (int i = 0; i < b.Length; i++) { r.ReadValueSafe(out byte x); b[i] = x; }
            return b;
        }

        void Send(string name, FastBufferWriter w, ulong only = ulong.MaxValue, ulong except = ulong.MaxValue)
        {
            var net = Network;
            foreach (ulong id in net.IsServer ? net.ConnectedClientsIds.ToArray() : new[] { NetworkManager.ServerClientId })
                if (id != net.LocalClientId && id != except && (only == ulong.MaxValue || id == only)) net.CustomMessagingManager.SendNamedMessage(name, id, w);
        }

        // After each frame: the local player's state when it changed (else twice a second); the host also sends the round.
        void Sync()
        {
            var net = Network;
            if (!net || !net.IsListening || !Round) return;
            if (pendingRound != null) { var r = pendingRound; pendingRound = null; ApplyRound(r); }
            var state = State(Player);
            if (Time.unscaledTime >= nextState || sentState == null || !state.ToArray().SequenceEqual(sentState))
            {
                Send(PlayerMessage, state);
                sentState = state.ToArray(); nextState = Time.unscaledTime + .5f;
            }
            if (!net.IsServer) return;
            var round = RoundState();
            if (Time.unscaledTime >= nextRound || sentRound == null || !round.ToArray().SequenceEqual(sentRound))
            {
                Send(RoundMessage, round);
                sentRound = round.ToArray(); nextRound = Time.unscaledTime + 1;
            }
        }

        // Id, name, position, yaw, controlled/dead, held item ("" for none).
        public static FastBufferWriter State(PlayerControllerB p)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, 1024);
            Vector3 at = p.transform.position;
            w.WriteValueSafe(p.actualClientId); w.WriteValueSafe(p.playerUsername ?? "");
            w.WriteValueSafe(at.x); w.WriteValueSafe(at.y); w.WriteValueSafe(at.z); w.WriteValueSafe(p.transform.eulerAngles.y);
            w.WriteValueSafe((byte)((p.isPlayerControlled ? 1 : 0) | (p.isPlayerDead ? 2 : 0)));
            w.WriteValueSafe(p.currentlyHeldObjectServer ? p.currentlyHeldObjectServer.name : "");
            return w;
        }

        void ReceivePlayer(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out string name);
            r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z); r.ReadValueSafe(out float yaw);
            r.ReadValueSafe(out byte flags); r.ReadValueSafe(out string held);
            var net = Network;
            // A client speaks only for itself; a client hears players only from the host.
            if ((net.IsServer ? id != sender : sender != NetworkManager.ServerClientId) || id == net.LocalClientId) return;
            var p = Mirror(id, name, new Vector3(x, y, z), yaw, (flags & 1) != 0, (flags & 2) != 0, held);
            if (p && net.IsServer) Send(PlayerMessage, State(p), except: sender);
        }

        // Another peer's player in its slot (null if the slot is taken); also what a test's simulated client (ConnectFakeClient) uses.
        public PlayerControllerB Mirror(ulong id, string name, Vector3 at, float yaw = 0, bool controlled = true, bool dead = false, string held = "")
        {
            var p = Round.allPlayerScripts[SlotOf(id)];
            if (p.isPlayerControlled && p.actualClientId != id) return null;
            if (!p.isPlayerControlled && !p.isPlayerDead && controlled) Print(name + " joined.");
            p.actualClientId = id; p.playerClientId = (ulong)SlotOf(id); p.playerUsername = name;
            p.transform.position = at;
            p.transform.rotation = Quaternion.Euler(0, yaw, 0);
            if (dead && !p.isPlayerDead) p.KillPlayer(Vector3.zero); // the game's kill path on this peer
            else if (!dead && p.isPlayerDead) p.Revive(at);
            p.isPlayerControlled = controlled;
            Hold(p, held);
            return p;
        }

        // A remote player's held item: a placeholder of that name in its hands.
        static void Hold(PlayerControllerB p, string item)
        {
            var held = p.currentlyHeldObjectServer;
            if (held ? held.name == item : item.Length == 0) return;
            if (held) { p.DiscardHeldObject(); Object.Destroy(held.gameObject); }
            if (item.Length == 0) return;
            var g = new GameObject(item).AddComponent<GrabbableObject>();
            g.itemProperties = new Item { name = item, itemName = item };
            p.GrabObject(g);
        }

        void Joined(ulong id)
        {
            var net = Network;
            if (!net.IsServer || id == net.LocalClientId) return;
            Send(RoundMessage, RoundState(), only: id);
            foreach (var p in Round.allPlayerScripts)
                if (p.isPlayerControlled || p.isPlayerDead) Send(PlayerMessage, State(p), only: id);
        }

        void Left(ulong id)
        {
            if (!Network.IsServer) { Print("Disconnected from the host."); return; }
            var p = Round.allPlayerScripts[SlotOf(id)];
            if (p.actualClientId != id || !p.isPlayerControlled && !p.isPlayerDead) return;
            Print(p.playerUsername + " left.");
            Hold(p, "");
            p.isPlayerControlled = p.isPlayerDead = false;
            p.playerUsername = "Player #" + SlotOf(id);
            p.transform.position = ShipAt + new Vector3(0, -50 - SlotOf(id) * 5, 0);
            Send(PlayerMessage, State(p));
        }

        FastBufferWriter RoundState()
        {
            var w = new FastBufferWriter(64, Allocator.Temp, 1024);
            var l = level.IsValid() ? landing : null;
            w.WriteValueSafe(l ? l.PlanetName : ""); w.WriteValueSafe(l ? l.sceneName : ""); w.WriteValueSafe(l && l.planetHasTime);
            w.WriteValueSafe(Round.shipHasLanded); w.WriteValueSafe(Round.inShipPhase); w.WriteValueSafe(Round.shipIsLeaving); w.WriteValueSafe(Round.daysPlayed);
            return w;
        }

        // A client follows the host's ship: lands where it landed (the level is built as on the host), leaves when it leaves.
        void ApplyRound(byte[] payload)
        {
            var r = new FastBufferReader(payload, Allocator.Temp);
            r.ReadValueSafe(out string planet); r.ReadValueSafe(out string scene); r.ReadValueSafe(out bool time);
            r.ReadValueSafe(out bool landed); r.ReadValueSafe(out bool shipPhase); r.ReadValueSafe(out bool leaving); r.ReadValueSafe(out int days);
            if (level.IsValid() && (scene != level.name || shipPhase))
            {
                UnloadLevel();
                Print("The ship left " + landing.PlanetName + ".");
            }
            if (scene.Length > 0 && !level.IsValid() && !shipPhase)
            {
                LoadLevel(new SelectableLevel { name = planet, sceneName = scene, PlanetName = planet, planetHasTime = time });
                Print("The ship landed on " + planet + ".");
            }
            Round.shipHasLanded = landed; Round.inShipPhase = shipPhase; Round.shipIsLeaving = leaving; Round.daysPlayed = days;
        }

        void ReceiveCredit(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out long cents);
            var p = Network.IsServer ? Round.allPlayerScripts[SlotOf(sender)] : null;
            if (!p || p.actualClientId != sender || !p.isPlayerControlled && !p.isPlayerDead) return;
            CrewWallet.Credit(p, cents);
            Print("Credited " + Money(cents) + " BM to " + p.playerUsername + ".");
        }

        // What a client does differently: the host flies the ship and keeps the save; money goes into the host's wallet.
        // The host's `send NAME TEXT`: TEXT as one string under that message name to every client, as a broken or tampered host would.
        bool Multiplayer(string verb, string[] a)
        {
            if (!Options.Client)
            {
                if (verb != "send" || a.Length < 2) return false;
                using (var w = new FastBufferWriter(1024, Allocator.Temp, 1 << 20)) { w.WriteValueSafe(string.Join(" ", a.Skip(1))); Send(a[0], w); }
                Frames(2);
                Print("Sent " + a[0] + " to " + (Network.ConnectedClientsIds.Count - 1) + " client(s).");
                return true;
            }
            switch (verb)
            {
                case "land": case "leave": case "endday": case "save": case "resetsave": Print("Only the host can do that."); return true;
                case "credit":
                    using (var w = new FastBufferWriter(8, Allocator.Temp)) { w.WriteValueSafe((long)Math.Round((decimal)Number(a[0]) * 100)); Send(CreditMessage, w); }
                    string before = WalletText();
                    for (int i = 0; i < 100 && WalletText() == before; i++) Frames(1);
                    Print("Wallet: " + WalletText() + ".");
                    return true;
            }
            return false;
        }

        string WalletText() => Plugins.SelectMany(p => p.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(f => f.FieldType == typeof(WalletHud)).Select(f => f.GetValue(p)))
            .OfType<WalletHud>().Select(h => Clean(h.Text)).FirstOrDefault() ?? "";

        // The other players as this peer has them, with what the plug-in keeps for each: workout, seat, perk and level.
        void ShowCrew()
        {
            var gym = Plugins.FirstOrDefault();
            if (gym == null) return;
            object Ask(string name, ulong id) => gym.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(gym, new object[] { id });
            var facility = gym.GetType().Assembly.GetType("CompanyGym.Facility");
            foreach (var p in Round.allPlayerScripts.Where(p => p != Player && (p.isPlayerControlled || p.isPlayerDead)))
            {
                ulong id = p.actualClientId;
                dynamic session = Ask("SessionFor", id);
                int seat = (int)Ask("SeatOf", id), level = (int)Ask("LevelOf", id);
                Print("crew: " + p.playerUsername + " (client " + id + ") at " + p.transform.position.ToString("F2") + (p.isPlayerDead ? ", dead" : "")
                    + (p.currentlyHeldObjectServer ? ", holding " + p.currentlyHeldObjectServer.name : "")
                    + (session != null ? ", training at station " + session.Station + " (set " + (session.Series + 1) + " of 3, " + session.Steps + " keys" + (session.Resting ? ", resting" : "") + ")" : "")
                    + (seat >= 0 ? ", seated: " + Enum.GetName(facility, seat) : "") + (level > 0 ? ", " + Ask("PerkOf", id) + " level " + level : ""));
            }
        }
    }
}
