// Stand-in for the game: round, network and sound managers, levels, causes of death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning }

/// <summary>
/// Derives from Object here, where the game's SelectableLevel is a ScriptableObject.
/// </summary>
public class SelectableLevel : Object
{
    public string sceneName = "", PlanetName = "";
    public bool planetHasTime = true;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel currentLevel;
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving;
    public int daysPlayed;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    // Both bounds are triggers under the ship (elevatorTransform), which sits at this object.
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform elevatorTransform, propsContainer;

    static StartOfRound() { EngineLoop.Resetting += () => Instance = null; }

    void Awake()
    {
        Instance = this;
        if (!elevatorTransform) elevatorTransform = PlayerControllerB.Child("Ship", transform, Vector3.zero).transform;
        if (!propsContainer) propsContainer = PlayerControllerB.Child("Props", transform, Vector3.zero).transform;
        if (!shipBounds) shipBounds = Bounds("Ship bounds", new Vector3(0, 4, 0), new Vector3(14, 8, 30));
        if (!shipInnerRoomBounds) shipInnerRoomBounds = Bounds("Ship inner room bounds", new Vector3(0, 2.5f, -4), new Vector3(10, 5, 9));
    }

    BoxCollider Bounds(string name, Vector3 at, Vector3 size)
    {
        var box = PlayerControllerB.Child(name, elevatorTransform, at).AddComponent<BoxCollider>();
        box.isTrigger = true; box.size = size;
        return box;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay() => daysPlayed++;

    // Stand-in: the ship lands on the level.
    public void Land(SelectableLevel level)
    {
        currentLevel = level; inShipPhase = false; shipIsLeaving = false; shipHasLanded = true;
    }

    // Stand-in: the ship starts leaving (the visit ends).
    public void ShipLeave() => shipIsLeaving = true;

    // Stand-in: back in orbit; the day passes.
    public void ShipInOrbit()
    {
        shipHasLanded = false; shipIsLeaving = false; inShipPhase = true;
        PassTimeToNextDay();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "GameSave1";

    static GameNetworkManager() { EngineLoop.Resetting += () => Instance = null; }
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    // The game's own values: the day count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (StartOfRound.Instance) ES3.Save("DaysPlayed", StartOfRound.Instance.daysPlayed, currentSaveFileName);
    }

    /// <summary>
    /// Only the day count is deleted here, where the game's reset covers more of its saved values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues() => ES3.DeleteKey("DaysPlayed", currentSaveFileName);
}

public struct AudibleNoise
{
    public float range, loudness;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    // Stand-in: the last 64 noises, oldest first.
    public readonly List<AudibleNoise> noises = new List<AudibleNoise>();

    static RoundManager() { EngineLoop.Resetting += () => Instance = null; }
    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// Only the noise's range and loudness are recorded, capped at the newest 64. The game's
    /// version also alerts the enemies within range that can hear the noise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = .5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        noises.Add(new AudibleNoise { range = noiseRange, loudness = noiseLoudness });
        if (noises.Count > 64) noises.RemoveAt(0);
    }
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;

    static ShipBuildModeManager() { EngineLoop.Resetting += () => Instance = null; }
    void Awake() => Instance = this;
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioMixer diageticMixer;

    static SoundManager() { EngineLoop.Resetting += () => Instance = null; }

    void Awake()
    {
        Instance = this;
        if (!diageticMixer) diageticMixer = new AudioMixer { name = "Diagetic" };
    }
}
