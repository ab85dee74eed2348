// Stand-in for the game: enemies (health, hits) and their contact colliders.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3, contactDamage = 20;
    public bool isEnemyDead;
    public float contactCooldown = 1f;
    float nextContact;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    public void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemy();
    }

    // Applies the hit on this peer unless its local player is the hitter (who already applied it).
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID)
    {
        var local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        if (local && (int)local.playerClientId == playerWhoHit) return;
        var players = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : null;
        HitEnemy(force, players != null && playerWhoHit >= 0 && playerWhoHit < players.Length ? players[playerWhoHit] : null, playHitSFX, hitID);
    }

    public void KillEnemy() => isEnemyDead = true;

    // Contact: the local player touching the enemy is shoved away and hurt, at most once per contactCooldown.
    public virtual void OnCollideWithPlayer(Collider other)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (isEnemyDead || !p || !p.IsLocal || p.isPlayerDead || Time.time < nextContact) return;
        nextContact = Time.time + contactCooldown;
        Vector3 away = p.transform.position - transform.position;
        away.y = 0f;
        p.externalForces = away.normalized * 6f;
        p.DamagePlayer(contactDamage, true, true, CauseOfDeath.Mauling);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    // Stands in for the engine's trigger messages: every physics step, each collider overlapping this one's bounds.
    void FixedUpdate()
    {
        var own = GetComponent<Collider>();
        if (!own || !own.enabled) return;
        if (!mainScript) mainScript = GetComponentInParent<EnemyAI>();
        Bounds b = own.bounds;
        foreach (var other in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, -1, QueryTriggerInteraction.Collide))
            if (other != own) OnTriggerStay(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        if (mainScript && other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}
