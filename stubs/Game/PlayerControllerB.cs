// Stand-in for the game: the player controller (movement, stamina, footsteps, items, interaction, damage).
using System.Collections;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // Fields matched by the plug-in's transpiler: keep them public and declared here.
        public float targetFOV = 66f, carryWeight = 1f, jumpForce = 8f, sprintMultiplier = 1f, sprintMeter = 1f, sprintTime = 11f,
            pushPlayerForce = 1f, slopeIntensity;
        public ulong actualClientId, playerClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerControlled = true, isPlayerDead, disableMoveInput, disableLookInput, inSpecialInteractAnimation, inSpecialMenu,
            inTerminalMenu, isTypingChat, isClimbingLadder, performingEmote, inAnimationWithEnemy, isInElevator, isInHangarShipRoom,
            isInsideFactory, jetpackControls, disablingJetpackControls, isSinking, inVehicleAnimation, activatingItem,
            isGrabbingObjectAnimation, isHoldingObject, twoHanded, isSprinting, isCrouching, isExhausted, isFallingFromJump,
            isUnderwater;
        public float movementSpeed = 4.5f, gravity = 26f, fallValue, fallValueUncapped, drowningTimer = 1f, grabDistance = 3f;
        public Vector2 moveInputVector;
        // Stand-in: a shove from enemy contact, scaled by pushPlayerForce and fading out.
        public Vector3 externalForces, serverPlayerPosition;
        public GrabbableObject currentlyHeldObjectServer;
        public InteractTrigger hoveringOverTrigger;
        public QuickMenuManager quickMenuManager;
        public PlayerActions playerActions = new PlayerActions();
        public CharacterController thisController;
        public Camera gameplayCamera, visorCamera;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public Transform localVisor, localItemHolder;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms, thisPlayerModelLOD1, thisPlayerModelLOD2;
        public AudioSource movementAudio;
        bool isJumping, throwingObject;
        float cameraUp, timeSinceSwitchingSlots = 1f, stride;
        Vector3 lastStep;
        ActionHook jumpHook, discardHook, interactHook;
        static AudioClip footstep;

        public bool IsLocal => GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController == this;

        void Awake()
        {
            gameObject.tag = "Player";
            int layer = LayerMask.NameToLayer("Player");
            if (layer >= 0) gameObject.layer = layer;
            if (!thisController) thisController = GetComponent<CharacterController>() ?? gameObject.AddComponent<CharacterController>();
            thisController.radius = .4f; thisController.height = 2.4f; thisController.center = new Vector3(0, 1.2f, 0);
            if (!gameplayCamera) gameplayCamera = Child("Camera", transform, new Vector3(0, 2.1f, 0)).AddComponent<Camera>();
            if (!visorCamera) { visorCamera = Child("Visor camera", gameplayCamera.transform, Vector3.zero).AddComponent<Camera>(); visorCamera.enabled = false; }
            if (!localVisor) localVisor = Child("Visor", gameplayCamera.transform, Vector3.zero).transform;
            if (!localItemHolder) localItemHolder = Child("Item holder", gameplayCamera.transform, new Vector3(.25f, -.35f, .55f)).transform;
            if (!cursorTip) cursorTip = Child("Cursor tip", transform, Vector3.zero).AddComponent<TextMeshProUGUI>();
            if (!cursorIcon) { cursorIcon = Child("Cursor icon", transform, Vector3.zero).AddComponent<Image>(); cursorIcon.enabled = false; }
            if (!thisPlayerModel) thisPlayerModel = Child("Player model", transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            if (!movementAudio) movementAudio = gameObject.AddComponent<AudioSource>();
            lastStep = transform.position;
        }

        // A new object under this parent, at this local position.
        internal static GameObject Child(string name, Transform parent, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        // The plain game loop. The plug-in's GymTrainingPatches.ApplyTraining rewrites it: each IL shape it matches occurs once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            bool local = IsLocal;
            HookInput(local);
            if (local && !quickMenuManager) quickMenuManager = FindObjectOfType<QuickMenuManager>();
            timeSinceSwitchingSlots += Time.deltaTime;
            if (!local || !isPlayerControlled || isPlayerDead) { Strides(local); return; }
            ReadInput();
            Vector3 move = Vector3.ClampMagnitude(transform.right * moveInputVector.x + transform.forward * moveInputVector.y, 1f);
            slopeIntensity = SlopeAlong(move);
            float speed = movementSpeed / carryWeight;
            if (isCrouching) speed *= .5f;
            speed *= 1f - Mathf.Clamp01(slopeIntensity) * .5f;
            if (isSprinting && sprintMeter < 0.1f) { isSprinting = false; isExhausted = true; }
            if (isSprinting) sprintMultiplier = Mathf.Lerp(sprintMultiplier, 2.25f, Time.deltaTime);
            else sprintMultiplier = Mathf.Lerp(sprintMultiplier, 1f, Time.deltaTime * 10f);
            Vector3 velocity = move * speed * sprintMultiplier;
            velocity += externalForces * pushPlayerForce;
            externalForces = Vector3.MoveTowards(externalForces, Vector3.zero, 12f * Time.deltaTime);
            if (thisController.isGrounded && !isJumping || inSpecialInteractAnimation) { fallValue = -7f; fallValueUncapped = -7f; }
            else { fallValue = Mathf.Max(fallValue - gravity * Time.deltaTime, -50f); fallValueUncapped -= gravity * Time.deltaTime; }
            velocity.y = fallValue;
            float height = isCrouching ? 1.5f : 2.4f;
            thisController.height = height;
            thisController.center = new Vector3(0f, height * .5f, 0f);
            // Held in an animation (seat, station): the controller is not driven.
            if (!inSpecialInteractAnimation) thisController.Move(velocity * Time.deltaTime);
            gameplayCamera.transform.localPosition = new Vector3(0f, height - .3f, 0f);
            serverPlayerPosition = transform.parent ? transform.parent.InverseTransformPoint(transform.position) : transform.position;
            Strides(true);
            Hover();
            isUnderwater = FaceInWater();
            SetFaceUnderwaterFilters();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (gameplayCamera) gameplayCamera.fieldOfView = Mathf.Lerp(gameplayCamera.fieldOfView, targetFOV, 6f * Time.deltaTime);
            if (!isPlayerControlled || isPlayerDead) return;
            if (isSprinting) sprintMeter = Mathf.Clamp(sprintMeter - Time.deltaTime / sprintTime * carryWeight, 0f, 1f);
            else
            {
                float rest = moveInputVector.sqrMagnitude > .01f ? 1f : 2f;
                sprintMeter = Mathf.Clamp(sprintMeter + Time.deltaTime / (sprintTime + 9f) * rest, 0f, 1f);
            }
        }

        void ReadInput()
        {
            var m = playerActions.Movement;
            bool free = !disableMoveInput && !inSpecialInteractAnimation && !isTypingChat && !inTerminalMenu && !(quickMenuManager && quickMenuManager.isMenuOpen);
            moveInputVector = free ? m.Move.ReadValue<Vector2>() : Vector2.zero;
            isCrouching = free && m.Crouch.IsPressed() && !isJumping;
            if (isExhausted && sprintMeter > .3f) isExhausted = false;
            isSprinting = free && m.Sprint.IsPressed() && moveInputVector.sqrMagnitude > .01f && !isCrouching && !isExhausted;
            if (disableLookInput || !free) return;
            var settings = IngamePlayerSettings.Instance;
            Vector2 look = m.Look.ReadValue<Vector2>() * (.008f * (settings ? settings.settings.lookSensitivity : 10));
            if (settings && settings.settings.invertYAxis) look.y = -look.y;
            transform.rotation *= Quaternion.Euler(0f, look.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - look.y, -80f, 60f);
            gameplayCamera.transform.localRotation = Quaternion.Euler(cameraUp, 0f, 0f);
        }

        // Uphill along the move direction is positive: the downhill lean of the ground normal against the motion.
        float SlopeAlong(Vector3 move)
        {
            if (!thisController.isGrounded || !Physics.Raycast(transform.position + Vector3.up * .5f, Vector3.down, out RaycastHit hit, 1.5f, ~GroundIgnore, QueryTriggerInteraction.Ignore)) return 0f;
            return -Vector3.Dot(new Vector3(hit.normal.x, 0f, hit.normal.z), move);
        }

        // The face inside a trigger on the Water layer.
        bool FaceInWater() => LayerMask.NameToLayer("Water") is int w and >= 0 && Physics.CheckCapsule(gameplayCamera.transform.position, gameplayCamera.transform.position, .05f, 1 << w, QueryTriggerInteraction.Collide);

        internal static int GroundIgnore => LayerMask.NameToLayer("Player") is int l and >= 0 ? 1 << l : 0;

        void Strides(bool local)
        {
            Vector3 at = transform.position, d = at - lastStep;
            d.y = 0f; lastStep = at;
            if (isPlayerDead || !isPlayerControlled || local && !thisController.isGrounded || d.magnitude > 3f) { return; }
            stride += d.magnitude;
            if (stride < (isSprinting ? 2.2f : 1.6f)) return;
            stride = 0f;
            if (local) PlayFootstepLocal();
            else
            {
                PlayFootstepSound();
                if (IsServer) PlayFootstepServer();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
            PlayFootstepSound();
            if (RoundManager.Instance) RoundManager.Instance.PlayAudibleNoise(transform.position, isSprinting ? 22f : isCrouching ? 6f : 13f, isSprinting ? .6f : .4f, 0, isInElevator && isInHangarShipRoom, 7);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepServer()
        {
            if (RoundManager.Instance) RoundManager.Instance.PlayAudibleNoise(transform.position, isSprinting ? 22f : isCrouching ? 6f : 13f, isSprinting ? .6f : .4f, 0, isInElevator && isInHangarShipRoom, 7);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepSound()
        {
            if (!footstep) footstep = AudioClip.Create("Footstep", 2400, 1, 24000, false);
            AudioClip clip = footstep;
            float volume = isSprinting ? .9f : isCrouching ? .3f : .6f;
            movementAudio.PlayOneShot(clip, volume);
            if (currentlyHeldObjectServer is WalkieTalkie talkie && talkie.isBeingUsed) WalkieTalkie.TransmitOneShotAudio(movementAudio, clip, volume);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFaceUnderwaterFilters()
        {
            if (isUnderwater && !isPlayerDead)
            {
                drowningTimer -= Time.deltaTime / 12f;
                if (drowningTimer <= 0f) { drowningTimer = 1f; KillPlayer(Vector3.zero, true, CauseOfDeath.Drowning); }
            }
            else drowningTimer = Mathf.Clamp01(drowningTimer + Time.deltaTime);
        }

        // Upward speed jumpForce, then gravity in Update; isJumping until the peak, isFallingFromJump until grounded.
        public IEnumerator PlayerJump()
        {
            fallValueUncapped = fallValue = jumpForce;
            yield return null;
            while (fallValue > 0f && !isPlayerDead) yield return null;
            isJumping = false;
            isFallingFromJump = true;
            while (!thisController.isGrounded && !isPlayerDead) yield return null;
            isFallingFromJump = false;
        }

        void HookInput(bool local)
        {
            jumpHook ??= new ActionHook("Jump", Jump_performed);
            discardHook ??= new ActionHook("Discard", Discard_performed);
            interactHook ??= new ActionHook("Interact", Interact_performed);
            jumpHook.Keep(local); discardHook.Keep(local); interactHook.Keep(local);
        }

        void OnDestroy() => HookInput(false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!ActionHook.Pressed(context) || !IsLocal || !isPlayerControlled || isPlayerDead || disableMoveInput || inSpecialInteractAnimation || isTypingChat
                || quickMenuManager && quickMenuManager.isMenuOpen || isJumping || isCrouching || !thisController.isGrounded || sprintMeter < .08f) return;
            sprintMeter = Mathf.Clamp01(sprintMeter - .08f);
            isJumping = true;
            StartCoroutine(PlayerJump());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (!ActionHook.Pressed(context) || !IsLocal || !isPlayerControlled || isPlayerDead || throwingObject || !isHoldingObject || !currentlyHeldObjectServer) return;
            DiscardHeldObject();
        }

        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!ActionHook.Pressed(context) || !IsLocal || !isPlayerControlled || isPlayerDead) return;
            var trigger = TriggerInReach(out _);
            if (trigger) trigger.Interact(this);
        }

        // Stand-in: the trigger under the crosshair within grabDistance, usable or not.
        public InteractTrigger TriggerAhead()
        {
            int layer = LayerMask.NameToLayer("InteractableObject");
            if (!gameplayCamera || layer < 0) return null;
            Transform eye = gameplayCamera.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, grabDistance, 1 << layer, QueryTriggerInteraction.Collide)) return null;
            return hit.collider.CompareTag("InteractTrigger") ? hit.collider.GetComponent<InteractTrigger>() : null;
        }

        // Stand-in: the game's reach. The trigger E would use now, or null with the reason.
        public InteractTrigger TriggerInReach(out string reason)
        {
            var trigger = TriggerAhead();
            reason = !trigger ? "nothing in reach" : isPlayerDead || !isPlayerControlled ? "player not controlled" : trigger.Refusal(this);
            return reason == null ? trigger : null;
        }

        void Hover()
        {
            hoveringOverTrigger = TriggerAhead();
            string tip = hoveringOverTrigger ? hoveringOverTrigger.interactable ? hoveringOverTrigger.hoverTip : hoveringOverTrigger.disabledHoverTip : "";
            if (cursorTip) cursorTip.text = tip ?? "";
            if (cursorIcon) cursorIcon.enabled = hoveringOverTrigger;
        }

        // Stand-in: puts the item in this player's hands (one held item; weight above 1 adds to carryWeight).
        public void GrabObject(GrabbableObject item)
        {
            if (!item || item.isHeld) return;
            if (currentlyHeldObjectServer) DiscardHeldObject();
            currentlyHeldObjectServer = item; isHoldingObject = true; timeSinceSwitchingSlots = 0f;
            twoHanded = item.itemProperties && item.itemProperties.twoHanded;
            carryWeight += ExtraWeight(item);
            item.isHeld = true; item.playerHeldBy = this; item.parentObject = localItemHolder;
            item.hasHitGround = false; item.reachedFloorTarget = false; item.fallTime = 1f;
            item.transform.SetParent(null, true);
            Colliders(item, false);
        }

        // A held item's colliders are off, so it neither pushes its holder nor blocks rays.
        static void Colliders(GrabbableObject item, bool on) { foreach (var c in item.GetComponentsInChildren<Collider>()) c.enabled = on; }

        static float ExtraWeight(GrabbableObject item) => item.itemProperties ? Mathf.Max(item.itemProperties.weight - 1f, 0f) : 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null; isHoldingObject = false; twoHanded = false;
            if (!item) return;
            carryWeight = Mathf.Max(1f, carryWeight - ExtraWeight(item));
            item.isHeld = false; item.playerHeldBy = null; item.parentObject = null;
            Colliders(item, true);
            var round = StartOfRound.Instance;
            Vector3 at = placeObject ? parentObjectTo ? parentObjectTo.transform.TransformPoint(placePosition) : placePosition : item.transform.position;
            bool inShip = round && round.shipBounds && round.shipBounds.bounds.Contains(at);
            Transform parent = parentObjectTo ? parentObjectTo.transform : round ? inShip ? round.elevatorTransform : round.propsContainer : null;
            item.transform.SetParent(parent, true);
            item.transform.position = at;
            if (placeObject && parentObjectTo && matchRotationOfParent) item.transform.rotation = parentObjectTo.transform.rotation;
            if (round) SetItemInElevator(round.shipInnerRoomBounds && round.shipInnerRoomBounds.bounds.Contains(at), inShip, item);
            item.startFallingPosition = item.transform.localPosition;
            Vector3 floor = placeObject ? at : item.GetItemFloorPosition();
            item.targetFloorPosition = parent ? parent.InverseTransformPoint(floor) : floor;
            item.fallTime = placeObject ? 1f : 0f;
            item.reachedFloorTarget = item.hasHitGround = placeObject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
        }

        public bool AllowPlayerDeath() => !isPlayerDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.localRotation = Quaternion.Euler(0f, rot, 0f);
            serverPlayerPosition = transform.parent ? transform.parent.InverseTransformPoint(pos) : pos;
            lastStep = pos; fallValue = fallValueUncapped = 0f; externalForces = Vector3.zero;
            if (thisController) thisController.enabled = enableController;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        // Stand-in only: carries the RPC to the host, and from the host to the peer that owns the player (true: carried away).
        public static System.Func<PlayerControllerB, int, Vector3, int, bool> Relay;
        static PlayerControllerB() => EngineLoop.Resetting += () => Relay = null;

        // The owner of the player takes the hit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            if (Relay == null || !Relay(this, damageAmount, hitDirection, playerWhoHit)) DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            if (currentlyHeldObjectServer) DiscardHeldObject();
            isPlayerDead = true; isPlayerControlled = false; health = 0;
            var players = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : null;
            int index = players != null ? System.Array.IndexOf(players, this) : -1;
            KillPlayerClientRpc(index >= 0 ? index : (int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        // Marks the indexed player dead on this peer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            // In this stub the call runs only on this peer, whereas in the game, as a Netcode
            // ClientRpc, it runs on every client.
            var players = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : null;
            var p = players != null && playerId >= 0 && playerId < players.Length && players[playerId] ? players[playerId] : this;
            p.isPlayerDead = true; p.isPlayerControlled = false; p.health = 0;
            p.isSprinting = p.isJumping = false;
        }

        // Stand-in: brings a dead player back (a new round), at the given place.
        public void Revive(Vector3 at)
        {
            isPlayerDead = false; isPlayerControlled = true; health = 100; sprintMeter = 1f; drowningTimer = 1f;
            TeleportPlayer(at);
        }
    }
}
