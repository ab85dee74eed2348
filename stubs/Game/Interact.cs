// Stand-in for the game: interaction triggers (hover tip, cooldown, event) and the ship lever.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Use [E]", disabledHoverTip = "";
    public Sprite hoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, specialCharacterAnimation, holdInteraction, interactCooldown = true;
    public float cooldownTime = 1f, currentCooldownValue;
    public InteractEvent onInteract = new InteractEvent();

    void Update()
    {
        if (currentCooldownValue > 0f) currentCooldownValue -= Time.deltaTime;
    }

    // Why the player can't use it now, or null.
    public string Refusal(PlayerControllerB player) =>
        !interactable ? "not interactable"
        : interactCooldown && currentCooldownValue > 0f ? "cooling down"
        : player.isHoldingObject && !(player.twoHanded ? twoHandedItemAllowed : oneHandedItemAllowed) ? "hands full" : null;

    /// <summary>
    /// Takes the player itself, where the game's InteractTrigger.Interact takes the player's
    /// Transform. Refusal is a stub-only check.
    /// </summary>
    public bool Interact(PlayerControllerB player)
    {
        if (!player || Refusal(player) != null) return false;
        if (interactCooldown) currentCooldownValue = cooldownTime;
        onInteract?.Invoke(player);
        return true;
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript;
}
