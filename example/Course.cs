// The perk abilities' course on every level (a ledge, a platform edge, items to pick up, an enemy) and the commands that use it.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example
{
    public partial class Host
    {
        // West of the ship and the gym, north of the quay's ramp: x -28..-16, z -20..-8 (free on the quay and on the moons' ground).
        void Course()
        {
            Box("Ledge", null, new Vector3(-20, Top + .9f, -10), new Vector3(3, 1.8f, 2), "Colliders"); // stand at (-20, Top, -11.5), face 0
            Box("Loading platform", null, new Vector3(-26, Top + 1.5f, -10), new Vector3(4, 3, 4), "Colliders"); // edge at x -24, face 90
            Lying("Bottle", new Vector3(-16, Top, -14), 1.2f, true);
            Lying("Shovel", new Vector3(-16, Top, -15), 1.1f, false);
            var enemy = new GameObject("Brute");
            enemy.transform.position = new Vector3(-23, Top, -18);
            enemy.AddComponent<NetworkObject>();
            enemy.AddComponent<Brute>().enemyHP = 6;
            Box("Body", enemy.transform, Vector3.up, new Vector3(1, 2, 1), "Enemies");
            var contact = Box("Contact", enemy.transform, Vector3.up, new Vector3(1.2f, 2.1f, 1.2f), "Enemies");
            contact.GetComponent<Collider>().isTrigger = true;
            contact.AddComponent<EnemyAICollisionDetect>();
            enemy.GetComponent<NetworkObject>().Spawn();
        }

        static GrabbableObject Item(string name, Vector3 at, float weight, bool scrap)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("Props") };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
            go.AddComponent<NetworkObject>();
            var item = scrap ? go.AddComponent<GrabbableObject>() : go.AddComponent<Shovel>();
            item.itemProperties = new Item { name = name, itemName = name, weight = weight, isScrap = scrap, spawnPrefab = go };
            go.GetComponent<NetworkObject>().Spawn();
            return item;
        }

        static void Lying(string name, Vector3 at, float weight, bool scrap) => Item(name, at + Vector3.up * .15f, weight, scrap);

        // take NAME: picks up the nearest lying item of that name within reach of the eyes.
        void Take(string name)
        {
            Vector3 eye = Player.gameplayCamera.transform.position;
            var item = Object.FindObjectsOfType<GrabbableObject>().Where(i => !i.isHeld && i.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => (i.transform.position - eye).sqrMagnitude).FirstOrDefault();
            if (!item) { Print("No " + name + " lies here."); return; }
            float d = (item.transform.position - eye).magnitude;
            if (d > Player.grabDistance) Print(item.name + " lies at " + item.transform.position.ToString("F2") + ", out of reach (" + F(d) + " m).");
            else if (!item.grabbable) Print(item.name + " cannot be picked up now.");
            else { Player.GrabObject(item); Frames(2); Print("Holding " + item.name + "."); }
        }

        // face DEGREES [PITCH]: turns to a compass heading, the view level or PITCH degrees down.
        void Face(float yaw, float pitch)
        {
            Player.transform.rotation = Quaternion.Euler(0, yaw, 0);
            CameraPitch.SetValue(Player, pitch);
            Player.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
            Frames(1);
        }

        // use: the held item's ItemActivate (a shovel swings).
        void Use()
        {
            var item = Player.currentlyHeldObjectServer;
            if (!item) { Print("Nothing in hand."); return; }
            item.ItemActivate(true);
            Frames(2);
            Print("Used " + item.name + ".");
        }

        // For a walk's frames (Stride): taps each KEY@SECONDS at its time; after the last, says how long the body was lower than standing.
        Action<int> Taps(IEnumerable<string> taps, int frames)
        {
            var due = taps.Select(t => t.Split('@')).Select(t => (key: KeyOf(t[0]), frame: Mathf.RoundToInt(Number(t[1]) / Step))).ToList();
            int low = 0;
            float least = float.MaxValue;
            return f =>
            {
                if (f > 0 && Player.thisController.height < 2.4f) { low++; least = Mathf.Min(least, Player.thisController.height); }
                foreach (var t in due) if (t.frame == f) Keyboard.current.Tap(t.key);
                if (f == frames && low > 0) Print("Low for " + F(low * Step) + " s (height " + F(least) + ").");
            };
        }

        // The game's damage RPC between peers: a client's hit on a player goes to the host, the host's hit on a client's player to
        // that client, whose player takes it.
        void BindHits(NetworkManager network)
        {
            network.CustomMessagingManager.RegisterNamedMessageHandler("__standin/hit", (sender, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int damage); r.ReadValueSafe(out Vector3 direction); r.ReadValueSafe(out int from);
                if (network.IsServer) Round.allPlayerScripts.FirstOrDefault(p => p.actualClientId == id && p.isPlayerControlled)?.DamagePlayerFromOtherClientServerRpc(damage, direction, from);
                else if (sender == NetworkManager.ServerClientId && id == network.LocalClientId) Player.DamagePlayer(damage, true, true, CauseOfDeath.Bludgeoning, 0, false, direction);
            });
            PlayerControllerB.Relay = (p, damage, direction, from) =>
            {
                ulong to = network.IsServer ? p.actualClientId : NetworkManager.ServerClientId;
                if (!network.IsListening || network.IsServer && (p == Player || !network.ConnectedClients.ContainsKey(to))) return false;
                using var w = new FastBufferWriter(32, Allocator.Temp);
                w.WriteValueSafe(p.actualClientId); w.WriteValueSafe(damage); w.WriteValueSafe(direction); w.WriteValueSafe(from);
                network.CustomMessagingManager.SendNamedMessage("__standin/hit", to, w);
                return true;
            };
        }

        // show: items lying or flying, enemies and crew ropes within 10 m; the player's height and a view moved out of the eyes.
        void ShowCourse(Vector3 at)
        {
            foreach (var i in Object.FindObjectsOfType<GrabbableObject>().Where(i => !i.isHeld && (i.transform.position - at).magnitude <= 10))
                Print("item: " + i.name + " at " + i.transform.position.ToString("F2") + ", " + F((i.transform.position - at).magnitude) + " m" + (i.grabbable ? "" : ", in flight"));
            foreach (var e in Object.FindObjectsOfType<EnemyAI>().Where(e => (e.transform.position - at).magnitude <= 10))
                Print("enemy: " + e.name + (e.isEnemyDead ? ", dead" : ", hp " + e.enemyHP) + ", " + F((e.transform.position - at).magnitude) + " m");
            foreach (var r in Object.FindObjectsOfType<Transform>().Where(t => t.name == "Company Gym crew rope" && (t.position - at).magnitude <= 10))
                Print("rope: " + r.name + " at " + r.position.ToString("F2"));
            float camera = (Player.gameplayCamera.transform.position - Player.transform.TransformPoint(new Vector3(0, Player.thisController.height - .3f, 0))).magnitude;
            Print("stance: height " + F(Player.thisController.height) + (camera > .5f ? ", view " + F(camera) + " m from the eyes" : ""));
        }
    }

    // A plain enemy: hit points, contact damage (EnemyAI) and a swing at the local player within 2.5 m every 1.5 s.
    public class Brute : EnemyAI
    {
        float next;

        void Update()
        {
            var p = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
            if (isEnemyDead || !p || p.isPlayerDead || !p.isPlayerControlled || Time.time < next) return;
            Vector3 d = p.transform.position - transform.position;
            d.y = 0;
            if (d.magnitude > 2.5f) return;
            next = Time.time + 1.5f;
            p.DamagePlayer(30, true, true, CauseOfDeath.Mauling);
        }
    }
}
