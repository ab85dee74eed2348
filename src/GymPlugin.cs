/*
 * Runs a shared gym on the company quay in which the host owns all state: exercise sessions at
 * stations, seated facilities, coffee, radio, passes and the per-save training records. Clients
 * send small fixed-size commands, and the host checks each one against distance, player state and
 * a placement epoch before acting on it. After each change, and at least once a second, the host
 * serialises everything into a JSON snapshot for each remote client, which validates the whole
 * snapshot before overwriting its local copy and building or moving its gym world. Campaign
 * progress loads once per save slot and is written back through ES3 when marked dirty. Update
 * drives networking and host ticks, an injected animation step or a render callback poses avatars
 * once per frame, and OnGUI draws the HUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using Galtavo.Economy;

namespace CompanyGym;

/// <summary>
/// The high execution order makes this behaviour's Update run after scripts with a lower order in
/// the same frame.
/// </summary>
[BepInPlugin(Id, "Company Gym", Version)]
[DefaultExecutionOrder(28000)]
public sealed class GymPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Id also prefixes every named message and serves as the Harmony instance id, so UnpatchSelf
    /// removes only these patches.
    /// </summary>
    public const string Id = "galtavo.companygym";
    public const string Version = "3.5.2";

    private const string CompanyScene = "CompanyBuilding";
    /// <summary>
    /// The numeric segment is part of each message name, so peers registered under a different
    /// segment never receive each other's commands or snapshots.
    /// </summary>
    private const string CommandMessage = Id + "/12/command";
    private const string SnapshotMessage = Id + "/12/snapshot";
    private const string NoticeMessage = Id + "/1/notice";
    private const string WorkoutMessage = Id + "/12/workout-guide";
    /// <summary>
    /// ES3 key for the campaign inside the current save slot; the wallet purchase path is handed
    /// the same key together with serialised campaign JSON.
    /// </summary>
    private const string SaveKey = "CompanyGym.v1";
    /// <summary>
    /// One entry per facility, indexed by the Facility value and holding the occupying client id,
    /// or Empty when the seat is free. SeatOf searches this array, so a client can hold at most one
    /// seat.
    /// </summary>
    private readonly ulong[] occupants = Enumerable.Repeat(Empty, 12).ToArray();
    /// <summary>
    /// Time each of the first six facilities was taken; EarnRest compares it with Now to decide
    /// whether the occupant has rested.
    /// </summary>
    private readonly double[] seatedAt = new double[6];
    /// <summary>
    /// recovered holds client ids that earned rest and carry the Recovered flag into their next
    /// session; coffeeClients holds client ids with a paid cup for the current visit.
    /// </summary>
    private readonly HashSet<ulong> recovered = new(), coffeeClients = new();
    /// <summary>
    /// Paid cups are also keyed by wallet identity, so TickFacilities can give the cup back to a
    /// player who rejoins under a new client id.
    /// </summary>
    private readonly HashSet<string> coffeeAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Last time each client asked for a snapshot, used to drop requests that arrive less than half
    /// a second apart.
    /// </summary>
    private readonly Dictionary<ulong, float> lastRequest = new();
    internal readonly Dictionary<ulong, GymAppearance> Looks = new();
    private readonly List<ulong> staleAppearances = new();
    /// <summary>
    /// Client id to GymRecord. On the host RefreshLevels fills it with the campaign's own records;
    /// on a client it is rebuilt from every accepted snapshot.
    /// </summary>
    private readonly Dictionary<ulong, GymRecord> records = new();
    /// <summary>
    /// Indexed by station; a null entry means the station is free. A client replaces the whole
    /// array when a snapshot is accepted.
    /// </summary>
    public GymSession[] Sessions { get; private set; } = new GymSession[GymRules.StationCount];
    internal NetworkManager network;
    private CustomMessagingManager messenger;
    internal GymWorld World;
    private GymCampaign campaign;
    private string saveSlot;
    /// <summary>
    /// dirty means the campaign has unsaved changes; saveFailed blocks every later save for the
    /// slot; passesIssued means at least one pass was sold during this company visit.
    /// </summary>
    private bool saveFailed, placed, receivedLayout, hostCheckingSite, workLanding, dirty, passesIssued;
    private Scene companyScene;
    private float nextHostTick, nextSync, nextStateRequest, nextPlacement;
    /// <summary>
    /// nextRun is pre-incremented for each new session, so the first session id is 1 and 0 is never
    /// valid. epoch rises each time the host places the world, and commands or snapshots carrying
    /// an older epoch are dropped.
    /// </summary>
    private uint nextRun, epoch;
    private float nextAnimationLoopCheck;
    private bool animationLoopInstalled;
    private Vector3 gymPosition;
    private float gymYaw;
    private ConfigEntry<string> language;
    private ConfigEntry<bool> musicEnabled;
    private ConfigEntry<float> positionX, positionZ, rotation, musicVolume, effortVolume, equipmentVolume;
    private ConfigEntry<int> radioVolumePercent;
    /// <summary>
    /// Radio values last received from the host; they replace the local config values only on a
    /// remote client that has had a snapshot.
    /// </summary>
    private int receivedRadioPercent;
    private float receivedRadioBase;
    private const byte RadioVolumeCommand = 8;
    private Harmony harmony;
    private GymHud hud;
    private WalletHud personalWalletHud;
    internal GymPowers Powers;
    private ConfigEntry<Key> flexKey;
    internal ConfigEntry<Key> RopeKey, SlideKey;
    internal ConfigEntry<UnityEngine.InputSystem.LowLevel.GamepadButton> RopeButton, SlideButton;
    /// <summary>
    /// The wallet balance in cents reported by the host, used on remote clients in place of a local
    /// wallet lookup.
    /// </summary>
    private long localBalance;
    /// <summary>
    /// pendingRun, pendingAttempt, acknowledged and unacknowledged let DisplayedSteps show arrow
    /// presses on a client before the host confirms them.
    /// </summary>
    private uint pendingRun;
    private int pendingAttempt;
    private const float SnapshotRetrySeconds = 3f;
    private int acknowledged;
    private readonly List<char> unacknowledged = new();
    private const string ReportMessage = Id + "/1/crew-report";
    private ExpeditionDay expedition;
    /// <summary>
    /// Counter for report requests; only a reply carrying the latest value is shown, so an older
    /// request answered late is discarded.
    /// </summary>
    private uint reportRequest;

    public uint RejectedStarts { get; private set; }
    public static GymPlugin Instance { get; private set; }
    internal double PassSoldAt { get; private set; }
    /// <summary>
    /// Action 6 carries the requested tier in the station slot.
    /// </summary>
    internal void SelectPass(int tier) => SendCommand(6, tier, 0, 0, 0);

    /// <summary>
    /// A remote client that has received a snapshot shows the host's shared volume; the host, and a
    /// client still waiting for its first snapshot, use the local config value.
    /// </summary>
    internal int RadioVolumePercent => receivedLayout && network && !network.IsServer ? receivedRadioPercent : radioVolumePercent.Value;
    /// <summary>
    /// The delta travels in the attempt slot of the command, and the host accepts only +10 or -10
    /// for the stereo.
    /// </summary>
    internal void AdjustRadioVolume(int delta) => SendCommand(RadioVolumeCommand, (int)Facility.Stereo, 0, delta, 0);
    internal float EffortVolume => effortVolume.Value;
    internal float EquipmentVolume => equipmentVolume.Value;
    internal bool MusicEnabled => musicEnabled.Value;
    internal float MusicVolume => receivedLayout && network && !network.IsServer ? receivedRadioBase : musicVolume.Value;
    internal void LogMusicFailure(Exception error) => Logger.LogError("Gym music could not be prepared: " + error);

    /// <summary>
    /// The personal wallet display is created only when a particular other plugin is absent. It
    /// formats cents with two decimals, so 1250 cents becomes 12.50 followed by the currency suffix
    /// for the chosen language.
    /// </summary>
    private void Start()
    {
        if (!Chainloader.PluginInfos.ContainsKey("galtavo.zabkowysklep"))
            personalWalletHud = new WalletHud(
                cents => ((decimal)cents / 100).ToString("0.00", Polish ? CultureInfo.GetCultureInfo("pl-PL") : CultureInfo.InvariantCulture) + T(" Ż", " BM"),
                () => T("+{0} za złom", "+{0} from scrap"));
    }

    /// <summary>
    /// The cost quoted is what it takes to move from the player's current pass to the tier the
    /// station needs.
    /// </summary>
    internal string PassRequired(int station, int pass)
    {
        int tier = GymRules.StationTier(station);
        return T("Recepcja: karnet ", "Reception: ") + GymRules.PassName(tier, Polish) + " · " + GymRules.PassCost(pass, tier) + " BM";
    }

    /// <summary>
    /// Host-side pass purchase. The tier must be 1 to 3, the player must stand within 3.5 units of
    /// that tier's button (12.25 is the squared distance), hold no seat or session and be outside
    /// the terminal and special animations.
    /// </summary>
    private void BuyPass(PlayerControllerB p, int tier)
    {
        if (tier is < 1 or > 3 || (p.transform.position - World.PassButton(tier)).sqrMagnitude > 12.25f
            || SeatOf(p.actualClientId) >= 0 || SessionFor(p.actualClientId) != null || p.inTerminalMenu || p.inSpecialInteractAnimation) return;
        string key = Key(p);
        // A player with no wallet identity cannot be charged or recorded, so the request is
        // silently dropped.
        if (key is null) return;
        GymRecord record = campaign.Player(key);
        int current = record.Pass;
        // Owning an equal or higher tier costs nothing and only sends the Included notice.
        if (current >= tier)
        {
            SendWorkoutNotice(p.actualClientId, tier, record, WorkoutNotice.Included);
            return;
        }
        // PassCost is in whole BM, while TryPurchase takes cents, hence the factor of 100.
        int cost = GymRules.PassCost(current, tier);
        if (CrewWallet.TryPurchase(p, cost * 100L, SaveKey, GymJson.Write(campaign)))
        {
            record.Pass = tier;
            passesIssued = true;
            dirty = false; // the purchase already committed both files.
            // Snapshots carry PassSoldAt to clients, and ResetFacilities sets it back to zero.
            PassSoldAt = Now;
            RefreshLevels();
            SendWorkoutNotice(p.actualClientId, tier, record, WorkoutNotice.Purchased);
            Publish();
            return;
        }
        // A failed purchase leaves the record untouched and only informs the buyer.
        SendWorkoutNotice(p.actualClientId, tier, record, WorkoutNotice.PurchaseFailed);
    }

    internal int Track { get; private set; }
    internal double TrackStart { get; private set; }
    internal bool Fridge { get; private set; }
    /// <summary>
    /// Start of the current hand wash in Now time; TickFacilities frees the washbasin
    /// HandWashSeconds later.
    /// </summary>
    internal double HandWashStarted;
    /// <summary>
    /// Offsets in seconds from CoffeeStarted: the cup-break moment and the moment the machine seat
    /// is freed.
    /// </summary>
    internal const double CupImpactTime = 1.64, CoffeeEnd = 1.86;
    internal double CoffeeStarted;
    internal double LastCupBreak;
    /// <summary>
    /// Seconds for the toilet pose to blend in after ToiletStarted and to blend out after
    /// ToiletLeaving.
    /// </summary>
    internal const double ToiletTransition = 0.78;
    internal double ToiletStarted, ToiletLeaving, LastFlush;
    internal bool LongVisit;

    /// <summary>
    /// Returns a 0 to 1 pose weight: the entry ramp times the exit ramp. Half a transition (0.39 s)
    /// after ToiletStarted with no exit pending, the entry ramp is 0.5, SmoothStep keeps 0.5, and
    /// the exit factor stays 1, giving 0.5.
    /// </summary>
    internal float ToiletPose(double now)
    {
        float extend = Mathf.Clamp01((float)((now - ToiletStarted) / ToiletTransition));
        float leave = ToiletLeaving > 0 ? 1 - Mathf.Clamp01((float)((now - ToiletLeaving) / ToiletTransition)) : 1;
        return Mathf.SmoothStep(0, 1, extend) * Mathf.SmoothStep(0, 1, leave);
    }

    /// <summary>
    /// Adds the client to recovered once GymRules.HasRested accepts the time since the seat was
    /// taken; only seats with a seatedAt slot can earn rest.
    /// </summary>
    private void EarnRest(ulong id, int seat)
    {
        if (seat >= 0 && seat < seatedAt.Length && GymRules.HasRested(seatedAt[seat], Now)) recovered.Add(id);
    }
    internal const ulong Empty = ulong.MaxValue;
    internal const float HandWashSeconds = 4.5f;
    internal int SeatOf(ulong id) => Array.IndexOf(occupants, id);
    internal ulong Occupant(Facility f) => occupants[(int)f];
    /// <summary>
    /// A cup counts only while the gym is Ready, so it never applies away from the company
    /// building.
    /// </summary>
    internal bool HasCoffee(ulong id) => Ready && coffeeClients.Contains(id);
    /// <summary>
    /// Action 4 asks the host to use a facility and action 5 asks to leave the current seat.
    /// </summary>
    internal void Use(Facility facility) => SendCommand(4, (int)facility);
    internal void LeaveSeat() => SendCommand(5, -1);

    /// <summary>
    /// Frees whatever seat the client holds; a client with no seat is left unchanged.
    /// </summary>
    private void FreeSeat(ulong id)
    {
        int seat = SeatOf(id);
        if (seat >= 0) occupants[seat] = Empty;
    }

    /// <summary>
    /// Clears every facility, coffee, rest, radio track and fridge state; PassSoldAt is cleared
    /// with them.
    /// </summary>
    private void ResetFacilities()
    {
        Array.Fill(occupants, Empty);
        HandWashStarted = 0;
        coffeeClients.Clear();
        coffeeAccounts.Clear();
        recovered.Clear();
        PassSoldAt = CoffeeStarted = LastCupBreak = ToiletStarted = ToiletLeaving = LastFlush = 0;
        LongVisit = false;
        Fridge = false;
        Track = 0;
        TrackStart = 0;
    }
    /// <summary>
    /// Copies the set into an array so it can travel in the snapshot.
    /// </summary>
    private ulong[] CoffeeClients()
    {
        var result = new ulong[coffeeClients.Count];
        coffeeClients.CopyTo(result);
        return result;
    }

    /// <summary>
    /// Host tick for facilities, returning true when anything changed so HostTick knows to publish.
    /// </summary>
    private bool TickFacilities()
    {
        if (!Ready)
        {
            // Outside a Ready gym any leftover state is wiped once; the return value is true only
            // when something was actually cleared, so a quiet idle host publishes nothing extra.
            bool reset = recovered.Count > 0 || ToiletStarted > 0 || coffeeAccounts.Count > 0 || Fridge || Track != 0 || Array.Exists(occupants, id => id != Empty);
            if (reset) ResetFacilities();
            return reset;
        }
        bool changed = false;
        for (int seat = 0; seat < occupants.Length; seat++)
        {
            if (occupants[seat] == Empty) continue;
            var player = FindPlayer(occupants[seat]);
            // An occupant who left, died, lost control or strayed more than 5 units from the seat
            // anchor (25 squared) loses the seat.
            if (!player || player.isPlayerDead || !player.isPlayerControlled || (World.Anchor(seat).position - player.transform.position).sqrMagnitude > 25f)
            {
                occupants[seat] = Empty;
                changed = true;
                continue;
            }
            if (seat == (int)Facility.Coffee)
            {
                // The cup breaks once per brew: LastCupBreak stays below CoffeeStarted until set.
                // With CoffeeStarted at 100 the break is recorded at 101.64 and the seat is freed
                // at 101.86.
                if (Now >= CoffeeStarted + CupImpactTime && LastCupBreak < CoffeeStarted)
                {
                    LastCupBreak = CoffeeStarted + CupImpactTime;
                    changed = true;
                }
                if (Now >= CoffeeStarted + CoffeeEnd)
                {
                    occupants[seat] = Empty;
                    changed = true;
                }
            }
            // The washbasin frees itself after HandWashSeconds.
            if (seat == (int)Facility.Washbasin && Now - HandWashStarted >= HandWashSeconds)
            {
                occupants[seat] = Empty;
                changed = true;
            }
            // Runs on every tick while a seat is held, so rest is granted as soon as the rest time
            // passes, not only when the player stands up.
            EarnRest(player.actualClientId, seat);
            // After the player asks to leave, the toilet stays occupied until the exit blend ends;
            // LastFlush then marks the moment for clients.
            if (seat == (int)Facility.Toilet && ToiletLeaving > 0 && Now - ToiletLeaving >= ToiletTransition)
            {
                occupants[seat] = Empty;
                LastFlush = Now;
                changed = true;
            }
        }
        // Reconnects paid cups to players whose wallet identity bought coffee this visit but whose
        // current client id is not in the set yet.
        if (coffeeAccounts.Count > 0)
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
                if (player && player.isPlayerControlled && !player.isPlayerDead && !coffeeClients.Contains(player.actualClientId) && coffeeAccounts.Contains(Key(player)))
                {
                    coffeeClients.Add(player.actualClientId);
                    changed = true;
                }
        return changed;
    }

    /// <summary>
    /// Host-side facility use. leave means stand up; otherwise id is the facility and volumeDelta
    /// is a stereo volume step already checked by HandleCommand.
    /// </summary>
    private void HandleFacility(PlayerControllerB player, int id, bool leave, int volumeDelta = 0)
    {
        ulong client = player.actualClientId;
        if (leave)
        {
            int seat = SeatOf(client);
            // The coffee seat cannot be left by request; its timer in TickFacilities frees it.
            if (seat < 0 || seat == (int)Facility.Coffee) return;
            if (seat == (int)Facility.Toilet)
            {
                // Leaving the toilet starts the exit blend; a second request while leaving is
                // ignored, and the seat is freed later by TickFacilities.
                if (ToiletLeaving > 0) return;
                ToiletLeaving = Now;
            }
            else
            {
                EarnRest(client, seat);
                FreeSeat(client);
            }
            Publish();
            return;
        }
        // Using a facility needs a free player with no seat or session, outside terminal, special
        // animation, ladder and chat, within about 3.74 units of the use point (14 squared).
        if (id < 0 || id >= occupants.Length || SeatOf(client) >= 0 || SessionFor(client) is not null || player.inTerminalMenu || player.inSpecialInteractAnimation
            || player.isClimbingLadder || player.isTypingChat || (player.transform.position - World.UsePoint(id)).sqrMagnitude > 14f) return;
        Facility facility = (Facility)id;
        // Facilities up to index 7, plus the washbasin, are seats one player occupies; the other
        // facilities are handled by the branches below.
        if ((int)facility <= 7 || facility == Facility.Washbasin)
        {
            if (occupants[id] != Empty) { SendNotice(client, T("Zajęte.", "Occupied.")); return; }
            if (player.currentlyHeldObjectServer) { SendNotice(client, T("Najpierw odłóż przedmiot.", "Put down your held item first.")); return; }
            occupants[id] = client;
            // The washbasin starts its wash timer; other seats record rest timing for the first
            // six and show a leave hint, and the toilet also rolls a one-in-three long visit.
            if (facility == Facility.Washbasin) HandWashStarted = Now; else { if ((int)facility < 6) seatedAt[id] = Now; if (facility == Facility.Toilet) { ToiletStarted = Now; ToiletLeaving = 0; LongVisit = UnityEngine.Random.Range(0, 100) < 33; } SendNotice(client, T("E / ESC — wstań lub wyjdź", "E / ESC — stand up or leave")); }
        }
        else if (facility == Facility.Fridge) Fridge = !Fridge;
        else if (facility == Facility.Stereo && volumeDelta != 0)
        {
            // The percentage is clamped to 0 to 100: 95 plus 10 becomes 100, and a further +10 at
            // 100 changes nothing and returns without publishing.
            int requested = Mathf.Clamp(radioVolumePercent.Value + volumeDelta, 0, 100);
            if (requested == radioVolumePercent.Value) return;
            radioVolumePercent.Value = requested; // the new value replicates to every client.
        }
        else if (facility == Facility.Stereo)
        {
            // Each plain stereo use moves to the next title, wrapping to 0 after the last, and
            // restarts the track clock.
            Track = (Track + 1) % GymMusic.Titles.Length;
            TrackStart = Now;
            SendNotice(client, "QUOTA FM  ·  " + GymMusic.Titles[Track]);
        }
        else
        {
            // Remaining facility: the coffee machine, keyed by wallet identity so one account buys
            // at most one cup per visit.
            string key = Key(player);
            if (key is null) return;
            if (coffeeAccounts.Contains(key)) return; // a second cup cannot be charged or stolen.
            if (occupants[id] != Empty)
            {
                SendNotice(client, T("Ekspres zajęty.", "Machine in use."));
                return;
            }
            // 200 cents is 2 BM; a failed charge leaves the seat and coffee state untouched.
            if (!CrewWallet.TryPurchase(player, 200L, SaveKey, GymJson.Write(campaign)))
            {
                SendNotice(client, T("Zakup nieudany. Cena kawy to 2 BM.", "Coffee purchase failed. Price is 2 BM."));
                return;
            }
            coffeeAccounts.Add(key);
            coffeeClients.Add(client);
            occupants[id] = client;
            CoffeeStarted = Now;
        }
        Publish();
    }

    /// <summary>
    /// Binds once per NetworkManager: it returns early when a messenger is already set. Only the
    /// server listens for commands; every peer registers the other handlers, and a host sending to
    /// itself bypasses messaging entirely.
    /// </summary>
    private void BindMessages()
    {
        if (!network || messenger != null || network.CustomMessagingManager == null) return;
        messenger = network.CustomMessagingManager;
        Powers.Bind(network);
        messenger.RegisterNamedMessageHandler(SnapshotMessage, ReceiveSnapshot);
        messenger.RegisterNamedMessageHandler(NoticeMessage, ReceiveNotice);
        if (network.IsServer) messenger.RegisterNamedMessageHandler(CommandMessage, ReceiveCommand);
        messenger.RegisterNamedMessageHandler(WorkoutMessage, ReceiveWorkoutNotice);
        messenger.RegisterNamedMessageHandler(ReportMessage, ReceiveReportPage);
        network.OnClientDisconnectCallback += Disconnected;
    }

    /// <summary>
    /// Unregisters the handlers and clears per-connection state so a later BindMessages can start
    /// fresh.
    /// </summary>
    private void UnbindMessages()
    {
        if (messenger is not null)
        {
            messenger.UnregisterNamedMessageHandler(CommandMessage);
            messenger.UnregisterNamedMessageHandler(SnapshotMessage);
            messenger.UnregisterNamedMessageHandler(NoticeMessage);
            messenger.UnregisterNamedMessageHandler(WorkoutMessage);
            messenger.UnregisterNamedMessageHandler(ReportMessage);
        }
        if (network) network.OnClientDisconnectCallback -= Disconnected;
        messenger = null;
        lastRequest.Clear();
        RejectedStarts = 0;
    }

    /// <summary>
    /// Drops everything tied to the client id: mobility, seat, rest, coffee, sessions and rate
    /// limiting. Only the host republishes.
    /// </summary>
    private void Disconnected(ulong id)
    {
        Powers?.ForgetMobility(id);
        FreeSeat(id);
        recovered.Remove(id);
        coffeeClients.Remove(id);
        Cancel(id);
        lastRequest.Remove(id);
        if (network && network.IsServer) Publish();
    }

    /// <summary>
    /// Sends one command to the host. The host runs it directly with its own epoch; a client writes
    /// 1 + 4 + 4 + 4 + 4 + 4 = 21 bytes, matching the length ReceiveCommand demands.
    /// </summary>
    private void SendCommand(byte action, int station, uint session = 0, int attempt = 0, int arrow = 0)
    {
        if (!network || messenger == null || LocalPlayer is null) return;
        if (network.IsServer)
        {
            HandleCommand(network.LocalClientId, action, epoch, station, session, attempt, arrow);
            return;
        }
        using var writer = new FastBufferWriter(32, Allocator.Temp, 64);
        writer.WriteValueSafe(action);
        writer.WriteValueSafe(epoch);
        writer.WriteValueSafe(station);
        writer.WriteValueSafe(session);
        writer.WriteValueSafe(attempt);
        writer.WriteValueSafe(arrow);
        messenger.SendNamedMessage(CommandMessage, NetworkManager.ServerClientId, writer);
    }

    private void ReceiveCommand(ulong sender, FastBufferReader reader)
    {
        // Only connected senders and exactly 21 remaining bytes are accepted, so a short or padded
        // message is ignored before anything is read.
        if (!network.IsServer || !network.ConnectedClients.ContainsKey(sender) || reader.Length - reader.Position != 21) return;
        reader.ReadValueSafe(out byte action);
        reader.ReadValueSafe(out uint landing);
        reader.ReadValueSafe(out int station);
        reader.ReadValueSafe(out uint session);
        reader.ReadValueSafe(out int attempt);
        reader.ReadValueSafe(out int arrow);
        HandleCommand(sender, action, landing, station, session, attempt, arrow);
    }

    /// <summary>
    /// Host dispatcher. Actions: 0 snapshot request, 1 start workout, 2 arrow press, 3 cancel, 4
    /// use facility, 5 leave seat, 6 buy pass, 7 report page, 8 radio volume. landing must equal
    /// the current epoch for every action that changes state.
    /// </summary>
    private void HandleCommand(ulong sender, byte action, uint landing, int station, uint session, int attempt, int arrow)
    {
        // Unknown actions are dropped, and nothing is handled until the campaign for the current
        // save slot loads.
        if (action > 8 || !EnsureCampaign()) return;
        // Report requests reuse the slots: station is the period, session the request id, attempt
        // the person and arrow the language flag.
        if (action == 7)
        {
            if (Ready && landing == epoch && FindPlayer(sender)) ReplyReport(sender, session, station, attempt, arrow == 1);
            return;
        }
        if (action == 0)
        {
            // Snapshot requests from one client are answered at most once per half second.
            if (lastRequest.TryGetValue(sender, out float time) && Time.unscaledTime - time < 0.5f) return;
            lastRequest[sender] = Time.unscaledTime;
            RefreshLevels();
            SendSnapshot(sender);
            return;
        }
        var player = FindPlayer(sender);
        if (action == 6)
        {
            if (player && player.isPlayerControlled && !player.isPlayerDead && Ready && landing == epoch) BuyPass(player, station);
            return;
        }
        if (action == 4 || action == 5 || action == RadioVolumeCommand)
        {
            if (action == RadioVolumeCommand && (station != (int)Facility.Stereo || (attempt != 10 && attempt != -10))) return;
            if (player && player.isPlayerControlled && !player.isPlayerDead && Ready && landing == epoch) HandleFacility(player, station, action == 5, action == RadioVolumeCommand ? attempt : 0);
            return;
        }
        // Workout actions need a live controlled player, a Ready gym, the current epoch and a
        // valid station.
        if (!player || !player.isPlayerControlled || player.isPlayerDead || !Ready || landing != epoch || !GymRules.ValidStation(station))
        {
            if (action == 1) Logger.LogDebug("Workout start rejected: client=" + sender + ", player=" + (bool)player + ", controlled="
                + (player && player.isPlayerControlled) + ", dead=" + (player && player.isPlayerDead) + ", ready=" + Ready
                + ", epoch=" + landing + "/" + epoch);
            return;
        }
        var current = Sessions[station];
        if (action == 1)
        {
            string key = Key(player);
            if (key is null) { SendNotice(sender, T("Synchronizowanie postępu… spróbuj za chwilę.", "Synchronizing progress… try again shortly.")); return; }
            if ((player.transform.position - World.InteractAt(station)).sqrMagnitude > 16f) { Logger.LogDebug("Workout start rejected: too far, client=" + sender + ", position=" + player.transform.position + ", station=" + station); return; }
            var record = campaign.Player(key);
            // A station already completed with the full trip count only returns directions to the
            // next machine.
            if ((record.Stations & (1 << station)) != 0 && record.Trips == GymRules.PerkTrips)
            {
                SendWorkoutNotice(sender, station, record, WorkoutNotice.Directions);
                return;
            }
            if (record.Pass < GymRules.StationTier(station))
            {
                SendWorkoutNotice(sender, station, record, WorkoutNotice.Pass);
                return;
            }
            // RejectedStarts counts only starts refused because another session holds the station.
            if (current is not null) { RejectedStarts++; SendNotice(sender, T("To stanowisko jest zajęte.", "This station is occupied.")); return; }
            if (SeatOf(sender) >= 0 || SessionFor(sender) is not null || player.inTerminalMenu || player.inSpecialInteractAnimation
                || player.isClimbingLadder || player.inSpecialMenu || player.isTypingChat || player.performingEmote)
            {
                Logger.LogDebug("Workout start rejected: native interaction busy, client=" + sender + ", terminal=" + player.inTerminalMenu + ", special=" + player.inSpecialInteractAnimation
                    + ", ladder=" + player.isClimbingLadder + ", menu=" + player.inSpecialMenu + ", chat=" + player.isTypingChat + ", emote=" + player.performingEmote);
                return;
            }
            if (player.currentlyHeldObjectServer) { SendNotice(sender, T("Najpierw odłóż trzymany przedmiot.", "Put down your held item first.")); return; }
            // The session resumes at the stored number of finished sets, and the coffee and rest
            // bonuses are fixed when it starts. Ids come from ++nextRun, so they start at 1.
            var next = new GymSession { Station = station, Series = record.FinishedSets[station], Coffee = HasCoffee(sender), Recovered = recovered.Contains(sender), Player = sender, Id = ++nextRun };
            next.Begin(Now);
            Sessions[station] = next;
            Publish();
            return;
        }
        // Arrow and cancel actions apply only to the sender's own session, with its current id, so
        // presses aimed at an earlier run are dropped.
        if (current is null || current.Player != sender || current.Id != session) return;
        if (action == 3) { Sessions[station] = null; Publish(); }
        else if (current.PressArrow(session, attempt, arrow, Now) && sender != network.LocalClientId) SendSnapshot(sender);
    }

    /// <summary>
    /// Sends a fresh snapshot to every remote client; the host's own state needs none.
    /// </summary>
    private void Publish()
    {
        if (!network || !network.IsServer || messenger == null) return;
        foreach (var client in network.ConnectedClientsIds)
            if (client != network.LocalClientId) SendSnapshot(client);
    }

    /// <summary>
    /// Builds one recipient's snapshot: FinishedSets and Balance are that client's own, the first
    /// 11 seats go in Occupants and the washbasin occupant travels as HandWasher. Before placement
    /// the position fields carry the host's config values.
    /// </summary>
    private void SendSnapshot(ulong client)
    {
        if (messenger == null || client == network.LocalClientId) return;
        Powers.Snapshot(client);
        var snapshot = new GymSnapshot
        {
            FinishedSets = records.TryGetValue(client, out var mine) ? mine.FinishedSets : null,
            PassSoldAt = PassSoldAt, CoffeeStarted = CoffeeStarted, LastCupBreak = LastCupBreak, ToiletStarted = ToiletStarted, ToiletLeaving = ToiletLeaving, LastFlush = LastFlush, LongVisit = LongVisit, Track = Track, TrackStart = TrackStart, RadioPercent = RadioVolumePercent, RadioBase = MusicVolume, Fridge = Fridge, Coffee = CoffeeClients(), Occupants = new ulong[11],
            HandWasher = Occupant(Facility.Washbasin), HandWashStarted = HandWashStarted,
            Balance = CrewWallet.Balance(FindPlayer(client)),
            Epoch = epoch, Placed = placed, CheckingSite = !placed && companyScene.IsValid() && companyScene.isLoaded,
            PositionX = placed ? gymPosition.x : positionX.Value, PositionY = gymPosition.y, PositionZ = placed ? gymPosition.z : positionZ.Value, Yaw = placed ? gymYaw : rotation.Value
        };
        Array.Copy(occupants, snapshot.Occupants, snapshot.Occupants.Length);
        foreach (var session in Sessions)
            if (session != null) snapshot.Sessions.Add(session);
        foreach (var pair in records)
            snapshot.Players.Add(new GymPlayerState
            {
                Id = pair.Key, Pass = pair.Value.Pass, Level = pair.Value.Level,
                Completed = pair.Value.Stations, Perk = pair.Value.Perk, Trips = pair.Value.Trips
            });
        // Starts at 16 KB and may grow to 128 KB, the same ceiling ReceiveSnapshot enforces.
        using var writer = new FastBufferWriter(16 * 1024, Allocator.Temp, 128 * 1024);
        writer.WriteValueSafe(GymJson.Write(snapshot), false);
        messenger.SendNamedMessage(SnapshotMessage, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>
    /// Client side of the snapshot. Every check runs before any field is assigned, so a snapshot
    /// that fails validation leaves the previous state whole.
    /// </summary>
    private void ReceiveSnapshot(ulong sender, FastBufferReader reader)
    {
        // Only the server may send, and the payload must be between 4 bytes and 128 KB.
        if (network.IsServer || sender != NetworkManager.ServerClientId || reader.Length > 128 * 1024 || reader.Length < 4) return;
        try
        {
            reader.ReadValueSafe(out string json, false);
            var snapshot = GymJson.Read<GymSnapshot>(json);
            // Reject the whole message before applying any part of it.
            if (snapshot is null || snapshot.Protocol != GymSnapshot.CurrentProtocol || snapshot.Balance < 0 || snapshot.Epoch < epoch || snapshot.Sessions is null || snapshot.Sessions.Count > GymRules.StationCount
                || snapshot.Players is null || snapshot.Players.Count > 256) return;
            // FinishedSets, when present, must hold one count per station, each below the series
            // count.
            if (snapshot.FinishedSets != null && (snapshot.FinishedSets.Length != GymRules.StationCount || Array.Exists(snapshot.FinishedSets, n => n >= GymRules.SeriesCount))) return;
            // Each player's level must equal the number of completed stations, those stations must
            // belong to the perk, and the perk is None exactly when the level is 0.
            foreach (var state in snapshot.Players)
                if (state is null || state.Pass is < 0 or > 3 || state.Level is < 0 or > GymRules.MaxLevel
                    || state.Level != GymRules.Count(state.Completed) || (state.Completed & ~GymRules.Mask(state.Perk)) != 0
                    || (state.Perk == GymPerk.None) != (state.Level == 0) || state.Completed < 0 || state.Completed >= 1 << GymRules.StationCount
                    || !GymCampaign.ValidPerk(state.Perk, state.Trips))
                    return;
            // Sessions are rebuilt into a fresh array; duplicate stations or a player in two
            // sessions reject the whole snapshot.
            var sessions = new GymSession[GymRules.StationCount];
            var active = new HashSet<ulong>();
            foreach (var session in snapshot.Sessions)
            {
                if (session is null || !GymRules.ValidStation(session.Station) || sessions[session.Station] is not null || !active.Add(session.Player)
                    || session.Id == 0 || session.Series is < 0 or > 2 || session.Attempt < 1 || double.IsNaN(session.Started) || double.IsInfinity(session.Started)) return;
                int total = GymRules.Sequence(session.Station, session.Series).Length;
                // Step rules: resting means zero steps, otherwise Solved holds exactly when every
                // step is done, and a mistake needs zero steps and no rest.
                if (session.Steps < 0 || session.Steps > total || (session.Resting ? session.Steps != 0 : session.Solved != (session.Steps == total)) || (session.Mistake && (session.Steps != 0 || session.Resting))) return;
                sessions[session.Station] = session;
            }
            if (snapshot.Track < 0 || snapshot.Track >= GymMusic.Titles.Length || snapshot.Occupants?.Length != 11 || snapshot.Coffee is null || snapshot.Coffee.Length > 256
                || double.IsNaN(snapshot.TrackStart) || double.IsInfinity(snapshot.TrackStart)) return;
            if (snapshot.RadioPercent is < 0 or > 100 || float.IsNaN(snapshot.RadioBase) || snapshot.RadioBase is < 0 or > 1) return;
            if (double.IsNaN(snapshot.HandWashStarted) || double.IsInfinity(snapshot.HandWashStarted)) return;
            if (double.IsNaN(snapshot.CoffeeStarted) || double.IsInfinity(snapshot.CoffeeStarted)
                || double.IsNaN(snapshot.LastCupBreak) || double.IsInfinity(snapshot.LastCupBreak)) return;
            if (double.IsNaN(snapshot.PassSoldAt) || double.IsInfinity(snapshot.PassSoldAt)) return;
            PassSoldAt = snapshot.PassSoldAt;
            CoffeeStarted = snapshot.CoffeeStarted;
            LastCupBreak = snapshot.LastCupBreak;
            ToiletStarted = snapshot.ToiletStarted;
            ToiletLeaving = snapshot.ToiletLeaving;
            LastFlush = snapshot.LastFlush;
            LongVisit = snapshot.LongVisit;
            Track = snapshot.Track;
            TrackStart = snapshot.TrackStart;
            Fridge = snapshot.Fridge;
            receivedRadioPercent = snapshot.RadioPercent;
            receivedRadioBase = snapshot.RadioBase;
            // The washbasin seat is written after the copy so it comes from HandWasher and not
            // from the copied range.
            Array.Copy(snapshot.Occupants, occupants, snapshot.Occupants.Length);
            occupants[(int)Facility.Washbasin] = snapshot.HandWasher;
            HandWashStarted = snapshot.HandWashStarted;
            coffeeClients.Clear();
            foreach (ulong id in snapshot.Coffee) coffeeClients.Add(id);
            localBalance = snapshot.Balance;
            receivedLayout = true;
            hostCheckingSite = snapshot.CheckingSite;
            // Accepting a newer epoch makes this client's following commands carry it, matching
            // the host.
            epoch = snapshot.Epoch;
            placed = snapshot.Placed;
            gymPosition = new Vector3(snapshot.PositionX, snapshot.PositionY, snapshot.PositionZ);
            gymYaw = snapshot.Yaw;
            Sessions = sessions;
            records.Clear();
            foreach (var state in snapshot.Players)
                records[state.Id] = new GymRecord
                {
                    Pass = state.Pass, Level = state.Level, Stations = state.Completed, Perk = state.Perk, Trips = state.Trips
                };
            // Per-station finished sets are copied only into the local player's record.
            if (snapshot.FinishedSets != null && records.TryGetValue(network.LocalClientId, out var mine))
                snapshot.FinishedSets.CopyTo(mine.FinishedSets, 0);
            // A host still checking the site removes the client's world; a placed world at the
            // wrong pose is rebuilt; a missing world is placed when the layout is final or the
            // retry time has passed.
            if (hostCheckingSite && World != null) DisposeWorld();
            else if (placed && World is not null)
            {
                var root = World.Root.transform;
                var expected = Quaternion.Euler(0, gymYaw, 0);
                if (root.position != gymPosition || root.rotation != expected) { DisposeWorld(); TryPlaceWorld(); }
            }
            else if (World == null && (placed || Time.unscaledTime >= nextPlacement)) TryPlaceWorld();
            // A snapshot postpones this client's next poll by the full retry interval.
            nextStateRequest = Time.unscaledTime + SnapshotRetrySeconds;
        }
        catch (Exception error) { Logger.LogWarning("Rejected invalid gym snapshot: " + error.Message); }
    }

    /// <summary>
    /// A notice for the host's own client goes straight to the HUD instead of through messaging.
    /// </summary>
    internal void SendNotice(ulong client, string message)
    {
        if (client == network.LocalClientId) { Notice(message); return; }
        using var writer = new FastBufferWriter(2048, Allocator.Temp, 4096);
        writer.WriteValueSafe(message, false);
        messenger.SendNamedMessage(NoticeMessage, client, writer);
    }

    /// <summary>
    /// Notices are accepted only from the server and only between 4 and 2048 bytes.
    /// </summary>
    private void ReceiveNotice(ulong sender, FastBufferReader reader)
    {
        if (network.IsServer || sender != NetworkManager.ServerClientId || reader.Length > 2048 || reader.Length < 4) return;
        reader.ReadValueSafe(out string text, false);
        Notice(text);
    }

    /// <summary>
    /// A config value of None falls back to F6.
    /// </summary>
    internal Key FlexKey => flexKey.Value == UnityEngine.InputSystem.Key.None ? UnityEngine.InputSystem.Key.F6 : flexKey.Value;
    public bool Polish => language.Value.Equals("pl", StringComparison.OrdinalIgnoreCase);
    public static PlayerControllerB LocalPlayer => GameNetworkManager.Instance?.localPlayerController;
    /// <summary>
    /// While networking is listening this is shared server time, so timestamps sent by the host
    /// mean the same on every peer.
    /// </summary>
    public double Now => network && network.IsListening ? network.ServerTime.Time : Time.unscaledTime;
    /// <summary>
    /// True only with a built, host-placed world, a landed ship and the current level being the
    /// company scene.
    /// </summary>
    public bool Ready => World is not null && placed && Landed && IsCompany;

    private static bool IsCompany => StartOfRound.Instance && StartOfRound.Instance.currentLevel
        && StartOfRound.Instance.currentLevel.sceneName == CompanyScene;
    internal static bool Landed => StartOfRound.Instance && StartOfRound.Instance.IsSpawned
        && StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving;

    public bool LocalTraining => LocalPlayer && SessionFor(LocalPlayer.actualClientId) is not null;
    public int Day => campaign?.WorkDays ?? 0;
    public Vector3 GymPosition => gymPosition;

    public string Diagnostics => "ready=" + Ready + "; epoch=" + epoch + "; sessions=" + Sessions.Count(s => s != null) + "; day=" + Day;

    public string T(string pl, string en) => Polish ? pl : en;

    public int LevelOf(ulong id) => records.TryGetValue(id, out var record) ? record.Level : 0;
    public int CompletedOf(ulong id) => records.TryGetValue(id, out var record) ? record.Stations : 0;
    public GymPerk PerkOf(ulong id) => records.TryGetValue(id, out var record) ? record.Perk : GymPerk.None;
    internal int PassOf(ulong id) => records.TryGetValue(id, out var record) ? record.Pass : 0;
    internal int SetsOf(ulong id, int station) => records.TryGetValue(id, out var record) ? record.FinishedSets[station] : 0;
    public int TripsOf(ulong id) => records.TryGetValue(id, out var record) ? record.Trips : 0;

    /// <summary>
    /// The host reads the wallet directly; remote clients use the balance from the last snapshot.
    /// </summary>
    internal long WalletBalance => network && network.IsServer ? CrewWallet.Balance(LocalPlayer) : localBalance;
    /// <summary>
    /// Balance is held in cents and shown in BM with up to two decimals, so 1205 shows as 12.05.
    /// </summary>
    internal string PerkStatus(ulong id) => GymRules.TypeName(PerkOf(id), Polish) + (LevelOf(id) > 0 ? T(" · wyprawy: ", " · trips: ") + TripsOf(id) : "") + "   " + ((decimal)WalletBalance / 100).ToString("0.##") + " BM";

    public GymSession SessionFor(ulong id)
    {
        foreach (var session in Sessions)
            if (session != null && session.Player == id) return session;
        return null;
    }

    /// <summary>
    /// Dead players are matched too, so death handling and records still find them.
    /// </summary>
    public PlayerControllerB FindPlayer(ulong id)
    {
        var players = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
            foreach (var player in players)
                if (player && player.actualClientId == id && (player.isPlayerControlled || player.isPlayerDead)) return player;
        return null;
    }

    internal string IdentityFor(PlayerControllerB p) => Key(p);
    private static string Key(PlayerControllerB p) => CrewWallet.Key(p);

    /// <summary>
    /// Setup order: the wallet is attached and the instance set before config and patches; a failed
    /// patch disables the plugin, removes any applied patches and rethrows.
    /// </summary>
    private void Awake()
    {
        CrewWallet.Attach(gameObject);
        Instance = this;
        DontDestroyOnLoad(gameObject);
        gameObject.hideFlags |= HideFlags.HideAndDontSave;

        language = Config.Bind("Display", "Language", "en", "Local interface language: en (default) or pl.");
        var languageMigration = Config.Bind("Display", "LanguageRevision", 0, "English-default migration marker.");
        // One-time migration: a LanguageRevision below 1 forces English once and then records
        // revision 1.
        if (languageMigration.Value < 1) { language.Value = "en"; languageMigration.Value = 1; }
        musicEnabled = Config.Bind("Music", "Enabled", true, "Play the Quota FM radio near the stations. Local setting.");
        musicVolume = Config.Bind<float>("Music", "Volume", GymSnapshot.DefaultRadioBase, new ConfigDescription("Base radio level shared with the crew when hosting.", new AcceptableValueRange<float>(0, 1)));
        radioVolumePercent = Config.Bind<int>("Music", "TerminalVolumePercent", GymSnapshot.DefaultRadioPercent, new ConfigDescription("Shared gym computer volume, saved by the host.", new AcceptableValueRange<int>(0, 100)));
        effortVolume = Config.Bind<float>("Workout sounds", "Volume", 0.7f, new ConfigDescription("Local workout breath and grunt volume. Set to zero to mute.", new AcceptableValueRange<float>(0, 1)));
        equipmentVolume = Config.Bind<float>("Workout sounds", "EquipmentVolume", 0.65f, new ConfigDescription("Local volume of gym equipment, motors and workout footfalls. Set to zero to mute.", new AcceptableValueRange<float>(0, 1)));
        RopeKey = Config.Bind("Rewards", "RopeKey", UnityEngine.InputSystem.Key.H, "Athlete: press at a ledge to rig your rope, or at either end to pack it.");
        RopeButton = Config.Bind("Rewards", "RopeButton", UnityEngine.InputSystem.LowLevel.GamepadButton.RightStick, "Gamepad button for rigging and packing the Athlete rope.");
        SlideKey = Config.Bind("Rewards", "SlideKey", UnityEngine.InputSystem.Key.LeftAlt, "Activate the Sprinter slide after half a second of forward sprint.");
        SlideButton = Config.Bind("Rewards", "SlideButton", UnityEngine.InputSystem.LowLevel.GamepadButton.RightStick, "Gamepad button for the Sprinter slide.");
        flexKey = Config.Bind("Rewards", "FlexKey", UnityEngine.InputSystem.Key.F6, "Cycle through poses unlocked by the current build. Empty hands required; movement cancels the pose.");
        positionX = Config.Bind("Host placement", "PositionX", 0f, "Gym centre X on Gordion. Zero uses the tested default position. Host only.");
        positionZ = Config.Bind("Host placement", "PositionZ", 0f, "Gym centre Z. Zero uses the tested default position. Host only.");
        rotation = Config.Bind("Host placement", "Yaw", 90f, "Gym rotation in degrees. Host only.");
        var layout = Config.Bind("Host placement", "LayoutRevision", 0, "Default-layout migration marker. Host only.");
        // Layout migration: a default position still at yaw 180 is moved to the new default of 90,
        // once.
        if (layout.Value < 2) { if (positionX.Value == 0 && positionZ.Value == 0 && Mathf.Approximately(rotation.Value, 180f)) rotation.Value = 90f; layout.Value = 2; }
        Powers = new GymPowers(this);
        hud = new GymHud(this);
        harmony = new Harmony(Id);
        try { harmony.PatchAll(typeof(GymPatches)); harmony.PatchAll(typeof(GymPowerPatches)); harmony.PatchAll(typeof(GymAbilityPatches)); GymTrainingPatches.Install(harmony); }
        catch { enabled = false; harmony.UnpatchSelf(); throw; }
        SceneManager.sceneLoaded += SceneLoaded;
        SceneManager.sceneUnloaded += SceneUnloaded;
        companyScene = SceneManager.GetSceneByName(CompanyScene);
        EnsureAnimationLoop();
        RenderPipelineManager.beginFrameRendering += BeforeFrame;
        Logger.LogInfo("Company Gym 3.5.2 loaded. All players must install the same version.");
    }

    /// <summary>
    /// Per-frame driver. Any change or loss of the NetworkManager resets the session; the host then
    /// ticks the campaign every 0.05 s, while clients poll for snapshots.
    /// </summary>
    private void Update()
    {
        // Restores each appearance's frame state at the start of every Update.
        foreach (var look in Looks.Values) look.RestoreFrame();
        if (Time.unscaledTime >= nextAnimationLoopCheck) EnsureAnimationLoop();
        var current = NetworkManager.Singleton;
        if (!current || !current.IsListening || !StartOfRound.Instance) { if (network != null) ResetSession(); return; }
        if (network != current) { ResetSession(); network = current; BindMessages(); }
        if (messenger == null) BindMessages();
        if (World == null && companyScene.IsValid() && Time.unscaledTime >= nextPlacement) TryPlaceWorld();
        hud.HandleInput(); Powers.Tick();

        if (network.IsServer)
        {
            if (!EnsureCampaign()) return;
            // Landing on a moon with a day clock marks a work landing and opens an expedition
            // record numbered after the current work day.
            if (Landed && !IsCompany && StartOfRound.Instance.currentLevel.planetHasTime)
            {
                workLanding = true;
                if (expedition == null) expedition = new ExpeditionDay { Day = campaign.WorkDays + 1, Moon = ExpeditionDay.Label(StartOfRound.Instance.currentLevel.PlanetName) };
            }
            // The first company landing after any report marks the reports as returned.
            if (Landed && IsCompany && !campaign.Reports.Returned && campaign.Reports.Days.Count > 0) { campaign.Reports.Returned = true; dirty = true; }
            if (Time.unscaledTime >= nextHostTick) { nextHostTick = Time.unscaledTime + 0.05f; HostTick(); }
        }
        else if (Time.unscaledTime >= nextStateRequest) { nextStateRequest = Time.unscaledTime + SnapshotRetrySeconds; SendCommand(0, -1); }

        // The wallet HUD starts once the host knows the local identity or the client has a
        // snapshot. A rise from 500 to 750 cents records a 250-cent payout; the -1 start value
        // skips the first reading.
        if (personalWalletHud is not null && (network.IsServer ? Key(LocalPlayer) != null : receivedLayout))
        {
            long balance = WalletBalance;
            if (lastDisplayedWallet >= 0 && balance > lastDisplayedWallet) personalWalletHud.RecordPayout(balance - lastDisplayedWallet);
            lastDisplayedWallet = balance;
            personalWalletHud.Update(LocalPlayer, balance);
        }

        UpdateAppearances();
        World?.UpdateAudio(Now, Time.unscaledDeltaTime);
        hud.UpdateLock(); hud.UpdateDisplay();
    }

    private long lastDisplayedWallet = -1;

    /// <summary>
    /// Render fallback: it animates only when the injected step has not run this frame, and
    /// otherwise just updates the camera.
    /// </summary>
    private void BeforeFrame(ScriptableRenderContext context, Camera[] cameras)
    {
        if (animatedFrame != Time.frameCount) AnimateFrame();
        else hud?.LateCamera();
    }

    /// <summary>
    /// Retries every 5 seconds; an info line is logged when the step first installs, and a warning
    /// on each failed check while it has never been installed.
    /// </summary>
    private void EnsureAnimationLoop()
    {
        nextAnimationLoopCheck = Time.unscaledTime + 5f;
        bool installed = GymAnimationLoop.Ensure(AnimateBeforeSkinning);
        if (installed && !animationLoopInstalled) Logger.LogInfo("Exercise animation step installed before native mesh skinning.");
        if (!installed && !animationLoopInstalled) Logger.LogWarning("Native animation step unavailable; using render callback fallback.");
        animationLoopInstalled = installed;
    }

    /// <summary>
    /// PreSkinFrame records the frame in which animation ran from the injected step.
    /// </summary>
    private void AnimateBeforeSkinning()
    {
        AnimateFrame();
        PreSkinFrame = Time.frameCount;
    }

    /// <summary>
    /// Poses every tracked avatar, equipment and mirror once per frame; animatedFrame lets
    /// BeforeFrame tell whether this already happened.
    /// </summary>
    private void AnimateFrame()
    {
        if (!this || !isActiveAndEnabled) return;
        animatedFrame = Time.frameCount;
        foreach (var look in Looks)
            if (look.Value.Player)
            {
                var session = SessionFor(look.Key);
                // Sessions are passed to avatars only while Ready, so stale sessions never pose a
                // player away from the gym.
                look.Value.Render(LevelOf(look.Key), Ready ? session : null, World, Now, Powers.FlexStart(look.Key));
            }
        World?.Render(Sessions, Now);
        hud.LateCamera();
        World?.UpdateMirror(LocalPlayer);
    }

    private void OnGUI() => hud?.Draw();
    private void FixedUpdate() => Powers?.PhysicsTick();
    private int animatedFrame = -1;
    internal int PreSkinFrame { get; private set; } = -1;

    /// <summary>
    /// Host-only loader, cached per save-file name. A changed slot resets per-slot state and
    /// reloads; a read or validation failure sets saveFailed, which makes every later call for that
    /// slot return false.
    /// </summary>
    private bool EnsureCampaign()
    {
        if (!network || !network.IsServer || !GameNetworkManager.Instance) return false;
        string slot = GameNetworkManager.Instance.currentSaveFileName;
        if (string.IsNullOrEmpty(slot)) return false;
        if (slot == saveSlot) return !saveFailed && campaign != null;
        saveSlot = slot;
        expedition = null;
        dirty = saveFailed = workLanding = false;
        try
        {
            campaign = ES3.KeyExists(SaveKey, slot) ? GymJson.Read<GymCampaign>(ES3.Load<string>(SaveKey, slot)) : new GymCampaign();
            if (campaign is null) throw new InvalidOperationException("Empty save.");
            campaign.Validate();
            Logger.LogInfo("Gym campaign loaded: " + campaign.WorkDays + " work days, " + campaign.Players.Count + " players.");
        }
        catch (Exception error)
        {
            saveFailed = true;
            campaign = null;
            Logger.LogError("Gym save could not be read; refusing to overwrite it. " + error);
        }
        return !saveFailed;
    }

    /// <summary>
    /// Writes only when dirty and the campaign is loaded; a failed write keeps dirty set so a later
    /// call tries again.
    /// </summary>
    public void SaveCampaign()
    {
        if (!dirty || !EnsureCampaign()) return;
        try { ES3.Save(SaveKey, GymJson.Write(campaign), saveSlot); dirty = false; }
        catch (Exception error) { Logger.LogError("Gym save failed. " + error); }
    }

    /// <summary>
    /// Deletes the stored campaign for the slot and clears all progress; the next EnsureCampaign
    /// call starts a fresh campaign.
    /// </summary>
    internal void ResetCampaign()
    {
        if (!network || !network.IsServer || !GameNetworkManager.Instance) return;
        string slot = GameNetworkManager.Instance.currentSaveFileName;
        if (!string.IsNullOrEmpty(slot) && ES3.KeyExists(SaveKey, slot)) ES3.DeleteKey(SaveKey, slot);
        campaign = null; expedition = null; saveSlot = null; dirty = saveFailed = workLanding = false;
        CancelAll(); records.Clear(); Publish();
    }

    /// <summary>
    /// Runs only after a work landing: it closes the expedition report, advances the campaign day,
    /// cancels sessions and saves before telling clients.
    /// </summary>
    public void EndWorkDay()
    {
        if (!workLanding || !EnsureCampaign()) return;
        campaign.Reports.Finish(expedition);
        expedition = null; workLanding = false;
        campaign.EndWorkDay();
        dirty = true;
        CancelAll();
        RefreshLevels();
        SaveCampaign();
        Publish();
        Logger.LogInfo("Gym decay: completed work day " + campaign.WorkDays);
    }

    /// <summary>
    /// Host handling of a death. Progress is forfeited only for a connected player with an identity
    /// and some level, session or set count to lose.
    /// </summary>
    internal void Death(PlayerControllerB player)
    {
        if (!player || !player.isPlayerDead || !EnsureCampaign()) return;
        if (!network.ConnectedClients.ContainsKey(player.actualClientId)) return;
        string key = Key(player);
        if (key is null) return;
        recovered.Remove(player.actualClientId);
        // An untouched player has no level, station progress or exercise to forfeit.
        var record = campaign.Player(key);
        if (record.Level == 0 && SessionFor(player.actualClientId) is null && !Array.Exists(record.FinishedSets, n => n != 0)) return;
        campaign.Death(key);
        Cancel(player.actualClientId);
        dirty = true;
        RefreshLevels();
        SaveCampaign();
        Publish();
    }

    /// <summary>
    /// Host tick: deaths first, then facilities and pass expiry, then every session; it publishes
    /// on change or once a second and saves when dirty.
    /// </summary>
    private void HostTick()
    {
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player && player.isPlayerDead) Death(player);
        bool changed = TickFacilities();
        // Passes end when the crew leaves the company or the ship departs, closing the gym visit
        // in the campaign.
        if (passesIssued
            && (!IsCompany || StartOfRound.Instance.shipIsLeaving || StartOfRound.Instance.inShipPhase))
        {
            campaign.EndGymVisit();
            passesIssued = false;
            changed = true;
        }
        for (int station = 0; station < Sessions.Length; station++)
        {
            var session = Sessions[station];
            if (session is null) continue;
            var player = FindPlayer(session.Player);
            // During the entry grace period the distance check is skipped so the player can reach
            // the station.
            bool grace = Now < session.EntryGraceUntil;
            // Outside grace a player more than 3 units from the station feet (9 squared) loses the
            // session.
            if (!Ready || !player || !player.isPlayerControlled || player.isPlayerDead
                || (!grace && (player.transform.position - World.Feet(station)).sqrMagnitude > 9f)) { Sessions[station] = null; changed = true; continue; }
            // Attempt, series and resting are captured before Tick so any change can trigger a
            // publish.
            int attempt = session.Attempt;
            int series = session.Series;
            bool resting = session.Resting;
            if (session.Tick(Now))
            {
                Sessions[station] = null;
                changed = true;
                string key = Key(player);
                // A finished session counts only if the player still holds a pass for the
                // station's tier.
                if (key is not null && campaign.Player(key).Pass >= GymRules.StationTier(station))
                {
                    var record = campaign.Player(key);
                    // Unlock when the perk changes, Advance when Complete returns true, Renew
                    // otherwise.
                    bool first = record.Perk != GymRules.Types[station];
                    bool advanced = campaign.Complete(key, station);
                    if (session.Recovered) recovered.Remove(session.Player);
                    dirty = true;
                    SendWorkoutNotice(session.Player, station, record, first ? WorkoutNotice.Unlock : advanced ? WorkoutNotice.Advance : WorkoutNotice.Renew);
                }
            }
            else if (session.Series != series)
            {
                string key = Key(player);
                if (key != null) campaign.Player(key).FinishedSets[station] = (byte)session.Series; // streaks survive disconnects.
            }
            if (series != session.Series || attempt != session.Attempt || resting != session.Resting) changed = true;
        }
        RefreshLevels();
        if (changed || Time.unscaledTime >= nextSync)
        {
            nextSync = Time.unscaledTime + 1f;
            Publish();
        }
        if (dirty) SaveCampaign();
    }

    /// <summary>
    /// Rebuilds records from players currently in the game; expedition crew entries are added for
    /// identified players not yet listed.
    /// </summary>
    private void RefreshLevels()
    {
        if (campaign is null || !StartOfRound.Instance) return;
        records.Clear();
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player && (player.isPlayerControlled || player.isPlayerDead))
            {
                var key = Key(player);
                if (key is not null)
                {
                    records[player.actualClientId] = campaign.Player(key);
                    if (expedition != null && !expedition.Crew.ContainsKey(key)) expedition.Member(key, player.playerUsername);
                }
            }
    }

    internal ExpeditionResult ReportMember(PlayerControllerB p) => expedition != null && network && network.IsServer && p ? expedition.Member(Key(p), p.playerUsername) : null;
    internal ExpeditionResult ReportMember(string key) => expedition != null && key != null && expedition.Crew.TryGetValue(key, out var result) ? result : null;

    /// <summary>
    /// Sends action 7 with a new request id, the person in the attempt slot and 1 in the arrow slot
    /// for Polish.
    /// </summary>
    internal void RequestReport(int day, int person)
        => SendCommand(7, day, ++reportRequest, person, Polish ? 1 : 0);

    /// <summary>
    /// Builds the page from the host's reports; the host shows it directly, while remote clients
    /// receive the request id followed by the page JSON.
    /// </summary>
    private void ReplyReport(ulong player, uint request, int period, int person, bool pl)
    {
        var page = campaign.Reports.Page(period, person, pl);
        if (player == network.LocalClientId) { World?.DisplayReport(page); return; }
        using var w = new FastBufferWriter(4096, Allocator.Temp, -1);
        w.WriteValueSafe(request); w.WriteValueSafe(GymJson.Write(page), false);
        messenger.SendNamedMessage(ReportMessage, player, w, NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>
    /// Pages must be 8 to 4096 bytes, match the latest request id and arrive while Ready; a page
    /// with no periods or people is discarded.
    /// </summary>
    private void ReceiveReportPage(ulong sender, FastBufferReader r)
    {
        if (network.IsServer || sender != NetworkManager.ServerClientId || r.Length < 8 || r.Length > 4096) return;
        r.ReadValueSafe(out uint request); if (request != reportRequest || !Ready) return;
        r.ReadValueSafe(out string json);
        if (GymJson.Read<ReportPage>(json) is { Periods: > 0, People: > 0 } page) World?.DisplayReport(page);
    }

    /// <summary>
    /// Removes appearances whose player is gone, dead, uncontrolled, no longer in the player list
    /// or now reused by another client id, then adds one for each new live player with a model.
    /// </summary>
    private void UpdateAppearances()
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        staleAppearances.Clear();
        foreach (var pair in Looks)
        {
            var player = pair.Value.Player;
            // A terminal/roster avatar can be recycled after disconnect; do not keep its old badge.
            if (!player || !player.isPlayerControlled || player.isPlayerDead || player.actualClientId != pair.Key || Array.IndexOf(players, player) < 0)
                staleAppearances.Add(pair.Key);
        }
        foreach (ulong id in staleAppearances) { Looks[id].Dispose(); Looks.Remove(id); }
        foreach (var player in players)
            if (player && player.isPlayerControlled && !player.isPlayerDead && player.thisPlayerModel && !Looks.ContainsKey(player.actualClientId))
                Looks[player.actualClientId] = new GymAppearance(player);
    }

    /// <summary>
    /// Loading the company scene clears the placement delay and tries to build the gym at once.
    /// </summary>
    private void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != CompanyScene) return;
        companyScene = scene;
        nextPlacement = 0;
        TryPlaceWorld();
    }

    /// <summary>
    /// Unloading the company scene ends any pass visit, cancels sessions, removes the world and
    /// publishes.
    /// </summary>
    private void SceneUnloaded(Scene scene)
    {
        if (scene != companyScene) return;
        companyScene = default;
        placed = hostCheckingSite = false;
        if (passesIssued && campaign != null) { campaign.EndGymVisit(); passesIssued = false; RefreshLevels(); }
        CancelAll(); DisposeWorld(); Publish();
    }

    /// <summary>
    /// The host searches from its config position; a client waits for the host's layout and
    /// searches only before the host reports placement. No placement found retries in 0.25 s, and a
    /// build error waits 10 s.
    /// </summary>
    private void TryPlaceWorld()
    {
        if (World != null || !network || !network.IsListening || !companyScene.IsValid() || !companyScene.isLoaded) return;
        bool server = network.IsServer;
        if (!server && (!receivedLayout || hostCheckingSite)) return;
        var position = gymPosition;
        float yaw = gymYaw;
        if (server || !placed)
        {
            Physics.SyncTransforms();
            if (!GymWorld.FindPlacement(server ? positionX.Value : position.x, server ? positionZ.Value : position.z, server ? rotation.Value : yaw, out position, out yaw))
            { nextPlacement = Time.unscaledTime + 0.25f; return; }
        }
        try { World = new GymWorld(this, companyScene, position, yaw); }
        catch (Exception error) { nextPlacement = Time.unscaledTime + 10f; Logger.LogError("Could not assemble the gym on this quay: " + error); return; }
        if (server)
        {
            // Each host placement increments epoch, so commands and snapshots from the earlier
            // layout are rejected.
            gymPosition = position; gymYaw = yaw; placed = true; epoch++;
            Publish();
        }
        Logger.LogInfo("Company Gym placed at " + position.ToString("F2") + ", yaw=" + yaw + ", landed=" + Landed);
    }

    private void DisposeWorld()
    {
        World?.Dispose();
        World = null;
    }

    /// <summary>
    /// Clears any session owned by the player.
    /// </summary>
    private void Cancel(ulong player)
    {
        for (int i = 0; i < Sessions.Length; i++)
            if (Sessions[i]?.Player == player) Sessions[i] = null;
    }
    /// <summary>
    /// Clears facilities and every session, and releases the HUD lock.
    /// </summary>
    private void CancelAll()
    {
        ResetFacilities();
        Array.Clear(Sessions, 0, Sessions.Length);
        hud?.Release();
    }

    /// <summary>
    /// Saves first, while the campaign and network still exist, then drops handlers, world, powers,
    /// appearances and all per-connection state.
    /// </summary>
    private void ResetSession()
    {
        if (network && network.IsServer) SaveCampaign();
        UnbindMessages();
        CancelAll();
        DisposeWorld();
        Powers?.Dispose();
        foreach (var look in Looks.Values) look.Dispose();
        Looks.Clear();
        records.Clear();
        network = null;
        campaign = null; expedition = null; saveSlot = null;
        passesIssued = placed = receivedLayout = hostCheckingSite = workLanding = dirty = saveFailed = false;
        localBalance = 0;
        lastDisplayedWallet = -1;
        personalWalletHud?.Clear();
        epoch = nextRun = 0;
        pendingRun = 0;
        unacknowledged.Clear();
        nextStateRequest = nextPlacement = nextSync = 0;
    }

    /// <summary>
    /// Unhooks scene and render callbacks and the animation step before the final reset, then
    /// removes the patches.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
        SceneManager.sceneUnloaded -= SceneUnloaded;
        RenderPipelineManager.beginFrameRendering -= BeforeFrame;
        GymAnimationLoop.Remove();
        ResetSession();
        hud?.Dispose();
        personalWalletHud?.Dispose();
        harmony?.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    public void StartExercise(int station) => SendCommand(1, station);

    /// <summary>
    /// Presses count only during the active window of a session that is not resting or marked
    /// Recovered. A client also stops at a full sequence or 64 unconfirmed presses.
    /// </summary>
    public void PressArrow(char arrow)
    {
        if (!LocalPlayer) return;
        var session = SessionFor(LocalPlayer.actualClientId);
        if (session is null || session.Recovered || session.Resting || Now < session.Started || Now >= session.Started + session.SetSeconds) return;
        if (!network.IsServer)
        {
            if (DisplayedSteps(session) >= GymRules.Sequence(session.Station, session.Series).Length || unacknowledged.Count >= 64)
                return;
            unacknowledged.Add(arrow);
        }
        SendCommand(2, session.Station, session.Id, session.Attempt, arrow);
        hud.RefreshKeys(session);
    }

    /// <summary>
    /// Predicts steps from the server state plus unconfirmed presses. A new run, attempt or rest
    /// clears the prediction. With Inputs up from 2 to 3, the oldest pending press is dropped; from
    /// the server's Steps, each remaining press then advances on a match or resets to 0.
    /// </summary>
    internal int DisplayedSteps(GymSession s)
    {
        if (pendingRun != s.Id || pendingAttempt != s.Attempt || s.Resting)
        { pendingRun = s.Id; pendingAttempt = s.Attempt; acknowledged = s.Inputs; unacknowledged.Clear(); }
        int acknowledgedNow = Math.Min(unacknowledged.Count, Math.Max(0, s.Inputs - acknowledged));
        if (acknowledgedNow > 0) unacknowledged.RemoveRange(0, acknowledgedNow);
        acknowledged = s.Inputs;
        int steps = s.Steps;
        string sequence = GymRules.Sequence(s.Station, s.Series);
        foreach (char arrow in unacknowledged)
            if (steps < sequence.Length) steps = sequence[steps] == arrow ? steps + 1 : 0;
        return steps;
    }

    public void CancelExercise()
    {
        if (!LocalPlayer) return;
        var session = SessionFor(LocalPlayer.actualClientId);
        if (session != null) SendCommand(3, session.Station, session.Id, session.Attempt);
    }

    /// <summary>
    /// Hint shown on unlock; the default branch reads the Discard action's display binding and
    /// falls back to G.
    /// </summary>
    string AbilityHint(GymPerk type) => type switch
    {
        GymPerk.Runner => T("W sprincie użyj ", "While sprinting press ") + SlideKey.Value + " / " + SlideButton.Value + T(", by wykonać wślizg.", " to slide."),
        GymPerk.Agile => T("Przytrzymaj skok przy krawędzi. Rozwiń linę lub zwiń ją przy jednym z końców: ", "Hold Jump at a ledge. Rig a rope or pack it at either end: ") + RopeKey.Value + " / " + RopeButton.Value,
        GymPerk.Distance => T("Przy pustej staminie marsz regeneruje całą idącą za tobą grupę.", "When stamina runs out, walk to recover with crewmates following you."),
        _ => T("Przytrzymaj ", "Hold ") + (InputSystem.actions?.FindAction("Discard")?.GetBindingDisplayString() is { Length: > 0 } key ? key : "G") + T(", aby naładować rzut.", " to charge a throw.")
    };
    internal void Notice(string text) => hud.Notice(text);

    string StationName(int station) => (Polish ? GymRules.NamesPl : GymRules.NamesEn)[station];
    string RankName(GymPerk type, int rank) => GymRules.TypeName(type, Polish) + " " + RankNames[rank];
    string AbilityName(GymPerk type) => type switch
    {
        GymPerk.Strongman => T("rzucanie złomem", "scrap throws"),
        GymPerk.Runner => T("wślizg obronny", "defensive slide"),
        GymPerk.Distance => T("marsz regeneracyjny", "recovery march"),
        _ => T("wspinaczka i lina", "climbing and crew rope")
    };

    /// <summary>
    /// Names the next station for the perk and, when the pass is too low, its pass and extra cost;
    /// a negative result means every machine is done.
    /// </summary>
    string NextWorkout(int station, int mask, int pass)
    {
        int next = GymRules.NextStation(GymRules.Types[station], mask);
        if (next < 0) return T("Pełna sylwetka. Wszystkie maszyny zaliczone.", "Build complete. All three machines finished.");
        int tier = GymRules.StationTier(next);
        return T("Poziom ", "Level ") + RankNames[GymRules.Count(mask) + 1] + " → " + StationName(next) + (pass < tier ? " · " + GymRules.PassName(tier, Polish) + " +" + GymRules.PassCost(pass, tier) + " BM" : "");
    }

    /// <summary>
    /// The guide shows progress, reward and the pass line. It returns directions only when the
    /// station is completed and trips have reached the full count.
    /// </summary>
    internal string StationGuide(int station, GymPerk current, int mask, int pass, int trips, int sets)
    {
        GymPerk type = GymRules.Types[station];
        int typeMask = mask & GymRules.Mask(type);
        bool completed = (typeMask & (1 << station)) != 0;
        string level = RankName(type, GymRules.Count(typeMask) + (completed ? 0 : 1));
        if (completed && trips >= GymRules.PerkTrips) return T("Już zaliczone. ", "Already completed. ") + NextWorkout(station, mask, pass);
        string result = completed
            ? T("Odnów sylwetkę: ", "Renew build: ") + trips + " → " + GymRules.PerkTrips + T(" wyprawy", " trips")
            : (mask != 0 && typeMask == 0 ? T("Po ukończeniu: ", "On completion: ") + RankName(current, GymRules.Count(mask)) + " → " : T("Nagroda: ", "Reward: ")) + level + (typeMask == 0 ? " · " + AbilityName(type) : "");
        string progress = sets > 0 ? T("Wznów od serii ", "Resume at set ") + (sets + 1) + T(" z 3", " of 3") : completed ? "" : T("Ukończ 3 serie", "Finish 3 sets");
        string reward = (progress.Length > 0 ? progress + "\n" : "") + result;
        return pass >= GymRules.StationTier(station)
            ? reward
            : reward + "\n" + PassRequired(station, pass);
    }

    /// <summary>
    /// For Purchased, Included and PurchaseFailed the station argument carries the pass tier, as
    /// BuyPass sends it.
    /// </summary>
    void ShowWorkoutNotice(int station, int mask, int pass, WorkoutNotice kind)
    {
        if (kind == WorkoutNotice.Purchased)
            Notice(T("Karnet do odlotu: ", "Pass until departure: ") + GymRules.PassName(pass, Polish) + "\n" + (mask == 0
                ? T("Wybierz strefę i ukończ 3 serie na jednej maszynie.", "Choose a bay and finish 3 sets on one machine.")
                : T("Wróć do swojej strefy, by kontynuować trening.", "Return to your bay to continue training.")));
        else if (kind == WorkoutNotice.Included) Notice(T("Masz już ten dostęp.", "Already included in your pass."));
        else if (kind == WorkoutNotice.PurchaseFailed) Notice(T("Nie kupiono karnetu. Cena: ", "Pass purchase failed. Price: ") + GymRules.PassCost(pass, station) + " BM");
        else if (kind == WorkoutNotice.Pass) Notice(PassRequired(station, pass));
        else
        {
            string next = NextWorkout(station, mask, pass);
            if (kind == WorkoutNotice.Directions) Notice(T("Już zaliczone. ", "Already completed. ") + next);
            else
            {
                GymPerk type = GymRules.Types[station];
                string level = RankName(type, GymRules.Count(mask));
                string title = kind == WorkoutNotice.Renew ? T("Odnowiono: ", "Renewed: ") + level : T("Zdobywasz: ", "Earned: ") + level;
                Notice(title + T(" · 3 wyprawy", " · 3 expeditions") + "\n" + (kind == WorkoutNotice.Unlock ? AbilityHint(type) + "\n" : "") + next);
            }
        }
    }

    /// <summary>
    /// Index 0 is empty so a rank count of 1 to 3 maps straight to I, II and III.
    /// </summary>
    private static readonly string[] RankNames = { "", "I", "II", "III" };

    /// <summary>
    /// A remote message is 1 + 4 + 4 + 4 = 13 bytes, the exact length ReceiveWorkoutNotice
    /// requires.
    /// </summary>
    void SendWorkoutNotice(ulong id, int station, GymRecord record, WorkoutNotice kind)
    {
        if (id == network.LocalClientId) { ShowWorkoutNotice(station, record.Stations, record.Pass, kind); return; }
        using var w = new FastBufferWriter(16, Allocator.Temp, -1);
        w.WriteValueSafe((byte)kind); w.WriteValueSafe(station); w.WriteValueSafe(record.Stations); w.WriteValueSafe(record.Pass);
        messenger.SendNamedMessage(WorkoutMessage, id, w, NetworkDelivery.ReliableSequenced);
    }

    void ReceiveWorkoutNotice(ulong sender, FastBufferReader r)
    {
        if (network.IsServer || sender != NetworkManager.ServerClientId || r.Length - r.Position != 13) return;
        r.ReadValueSafe(out byte kind); r.ReadValueSafe(out int station); r.ReadValueSafe(out int mask); r.ReadValueSafe(out int pass);
        // Pass notices need a valid station only; other station notices also need that station
        // completed and the mask limited to its perk, while pass-tier notices need a tier of 1 to
        // 3.
        if (kind > (int)WorkoutNotice.Purchased || pass is < 0 or > 3 || mask is < 0 or >= (1 << GymRules.StationCount)
            || (kind >= (int)WorkoutNotice.Included ? station is < 1 or > 3 : !GymRules.ValidStation(station) || (kind != (int)WorkoutNotice.Pass && ((mask & 1 << station) == 0 || (mask & ~GymRules.Mask(GymRules.Types[station])) != 0)))) return;
        ShowWorkoutNotice(station, mask, pass, (WorkoutNotice)kind);
    }
}
