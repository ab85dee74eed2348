// Stand-in for the game: items (grabbable objects, item data, shovel, walkie-talkie), the deposit desk and door locks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Imitates the game's items: each LateUpdate a GrabbableObject with a parentObject copies that
/// transform's pose plus the item data's offsets, while one without it that is not held moves from
/// startFallingPosition towards targetFloorPosition on a squared curve timed like a free fall. A
/// Shovel swing hits enemies and other players found by one box query, walkie-talkies play a clip
/// on the other switched-on ones, and the desk drops the held item at its counter.
/// </summary>
public class Item : Object
{
    public GameObject spawnPrefab;
    public string itemName = "";
    public float weight = 1f, verticalOffset;
    public bool isScrap, twoHanded;
    public Vector3 rotationOffset, positionOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isBeingUsed, isInElevator, isInShipRoom, reachedFloorTarget = true, hasHitGround = true;
    public PlayerControllerB playerHeldBy;
    // Held items follow this transform (the holder's hand, or a flight anchor).
    public Transform parentObject;
    // Parent-local; the item falls from start to target while fallTime runs from 0 to 1.
    public Vector3 startFallingPosition, targetFloorPosition;
    public float fallTime = 1f;
    public Rigidbody propBody;

    // Stand-in: the holder uses the item (a shovel swings).
    public virtual void ItemActivate(bool used) { }

    public virtual void LateUpdate()
    {
        if (parentObject)
        {
            Quaternion r = parentObject.rotation;
            transform.rotation = itemProperties ? r * Quaternion.Euler(itemProperties.rotationOffset) : r;
            transform.position = parentObject.position + r * (itemProperties ? itemProperties.positionOffset : Vector3.zero);
            return;
        }
        if (isHeld || fallTime >= 1f) return;
        float drop = (startFallingPosition - targetFloorPosition).magnitude;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / Mathf.Max(.1f, Mathf.Sqrt(2f * drop / 9.81f)));
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        if (fallTime >= 1f) reachedFloorTarget = hasHitGround = true;
    }

    // World point on the floor below the item (its own colliders and players ignored).
    public Vector3 GetItemFloorPosition()
    {
        var own = GetComponentsInChildren<Collider>();
        var was = new bool[own.Length];
        for (int i = 0; i < own.Length; i++) { was[i] = own[i].enabled; own[i].enabled = false; }
        bool found = Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 80f, ~PlayerControllerB.GroundIgnore, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < own.Length; i++) own[i].enabled = was[i];
        return found ? hit.point + Vector3.up * (itemProperties ? itemProperties.verticalOffset : 0f) : transform.position;
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    PlayerControllerB previousPlayerHeldBy;

    public override void ItemActivate(bool used)
    {
        if (playerHeldBy) previousPlayerHeldBy = playerHeldBy;
        HitShovel(!used);
    }

    // Hits, at once, every enemy (through its contact collider) and other player in a box in front of the swinger's eyes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel)
    {
        var p = previousPlayerHeldBy;
        if (cancel || !p || !p.gameplayCamera) return;
        Transform eye = p.gameplayCamera.transform;
        var done = new HashSet<Object>();
        foreach (var c in Physics.OverlapBox(eye.position + eye.forward * 1.1f, new Vector3(.6f, .8f, .9f), eye.rotation, -1, QueryTriggerInteraction.Collide))
        {
            var detect = c.GetComponent<EnemyAICollisionDetect>();
            var enemy = detect ? detect.mainScript : null;
            if (enemy && !enemy.isEnemyDead && done.Add(enemy)) enemy.HitEnemyOnLocalClient(shovelHitForce, eye.forward, p, true, 1);
            var target = c.GetComponent<PlayerControllerB>();
            if (target && target != p && !target.isPlayerDead && done.Add(target))
                target.DamagePlayerFromOtherClientServerRpc(shovelHitForce <= 2 ? 20 : shovelHitForce <= 4 ? 30 : 100, eye.forward, (int)p.playerClientId);
        }
    }
}

public class WalkieTalkie : GrabbableObject
{
    static readonly List<WalkieTalkie> all = new List<WalkieTalkie>();
    public AudioSource thisAudio;

    static WalkieTalkie() { EngineLoop.Resetting += all.Clear; }
    void OnEnable() { if (!all.Contains(this)) all.Add(this); }
    void OnDisable() => all.Remove(this);

    // Plays the sound on every other walkie-talkie that is switched on.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol)
    {
        foreach (var w in all.ToArray())
        {
            if (!w || !w.isBeingUsed || w.playerHeldBy && w.playerHeldBy.movementAudio == audioSource) continue;
            if (!w.thisAudio) w.thisAudio = w.gameObject.AddComponent<AudioSource>();
            if (w.thisAudio != audioSource) w.thisAudio.PlayOneShot(clip, vol);
        }
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public Collider triggerCollider;

    public void PlaceItemOnCounter(PlayerControllerB playerWhoTriggered)
    {
        var item = playerWhoTriggered ? playerWhoTriggered.currentlyHeldObjectServer : null;
        if (!item || !triggerCollider) return;
        Bounds b = triggerCollider.bounds;
        playerWhoTriggered.DiscardHeldObject(true, null, new Vector3(b.center.x, b.min.y, b.center.z), false);
    }
}

public class DoorLock : NetworkBehaviour { }
