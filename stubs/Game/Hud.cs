// Stand-in for the game: HUD (control tips, chat), quick menu, player settings and the player's input actions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI[] controlTipLines;
    ActionHook openChat, submitChat;

    static HUDManager() { EngineLoop.Resetting += () => Instance = null; }

    void Awake()
    {
        Instance = this;
        if (controlTipLines != null) return;
        controlTipLines = new TextMeshProUGUI[4];
        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("Control tip " + i);
            go.transform.SetParent(transform, false);
            controlTipLines[i] = go.AddComponent<TextMeshProUGUI>();
        }
    }

    void Update()
    {
        (openChat ??= new ActionHook("OpenChat", EnableChat_performed)).Keep(true);
        (submitChat ??= new ActionHook("SubmitChat", SubmitChat_performed)).Keep(true);
    }

    void OnDestroy()
    {
        openChat?.Keep(false); submitChat?.Keep(false);
        if (Instance == this) Instance = null;
    }

    static PlayerControllerB Local => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;

    /// <summary>
    /// Only sets isTypingChat. The game's handler also opens and focuses the chat input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableChat_performed(InputAction.CallbackContext context)
    {
        var p = Local;
        if (!ActionHook.Pressed(context) || !p || p.isPlayerDead || p.isTypingChat || p.inTerminalMenu) return;
        p.isTypingChat = true;
    }

    /// <summary>
    /// Only clears isTypingChat. Nothing typed is sent, unlike the game's handler, which sends the
    /// chat message.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(InputAction.CallbackContext context)
    {
        var p = Local;
        if (!ActionHook.Pressed(context) || !p || !p.isTypingChat) return;
        p.isTypingChat = false;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    ActionHook openMenu;

    void Update() => (openMenu ??= new ActionHook("OpenMenu", OpenMenu_performed)).Keep(true);
    void OnDestroy() => openMenu?.Keep(false);

    void OpenMenu_performed(InputAction.CallbackContext context)
    {
        if (!ActionHook.Pressed(context)) return;
        if (isMenuOpen) CloseQuickMenu(); else OpenQuickMenu();
    }

    /// <summary>
    /// Only sets the flag. The game's version also shows the menu and frees the cursor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() => isMenuOpen = true;

    public void CloseQuickMenu() => isMenuOpen = false;
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public Settings settings = new Settings();
    public bool flipCamera;

    [Serializable]
    public class Settings
    {
        public int lookSensitivity = 10;
        public bool invertYAxis;
    }

    static IngamePlayerSettings() { EngineLoop.Resetting += () => Instance = null; }
    void Awake() => Instance = this;
}

// The player's input: the host's InputSystem.actions by name, or an idle action while the host has none of that name.
public class PlayerActions
{
    public readonly MovementActions Movement = new MovementActions();

    public static InputAction Find(string name) => InputSystem.actions?.FindAction(name);

    public class MovementActions
    {
        readonly Dictionary<string, InputAction> idle = new Dictionary<string, InputAction>();
        public InputAction this[string name] => Find(name) ?? (idle.TryGetValue(name, out var a) ? a : idle[name] = new InputAction(name));
        public InputAction Move => this["Move"];
        public InputAction Look => this["Look"];
        public InputAction Sprint => this["Sprint"];
        public InputAction Crouch => this["Crouch"];
    }
}

// Keeps one handler on the performed event of the host's action of that name (rebinding if the action is replaced).
public sealed class ActionHook
{
    readonly string name;
    readonly Action<InputAction.CallbackContext> handler;
    InputAction bound;

    public ActionHook(string name, Action<InputAction.CallbackContext> handler) { this.name = name; this.handler = handler; }

    public void Keep(bool on)
    {
        var action = on ? PlayerActions.Find(name) : null;
        if (action == bound) return;
        if (bound != null) bound.performed -= handler;
        bound = action;
        if (action != null) action.performed += handler;
    }

    // A press: performed with a button value of at least a half (PassThrough actions also perform on release).
    public static bool Pressed(InputAction.CallbackContext context) => context.performed && context.ReadValue<float>() >= .5f;
}
