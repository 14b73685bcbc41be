/*
 * Lets the local player drive a mob in place of their own character. The constructor snapshots the
 * player's rigidbody constraints, the player's controller state, the camera angles and each AI's
 * enabled flag. Begin freezes the player body and disables the mob's AIs, and Release restores
 * those snapshots once. Each frame, ReadInput turns mouse, gamepad and key input into stored
 * movement, run, jump and attack-slot state, and Tick pins the player at its anchor and passes
 * that state to the mob through ApplyControls. The camera, the mob's look direction and the aim
 * all come from the same yaw and pitch.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PlayAsMob;

internal sealed class Possession
{
    /// <summary>
    /// Delegates bound once through reflection to the private Wakeup and UpdateRegeneration
    /// methods.
    /// </summary>
    private static readonly Action<MonsterAI> Wake = AccessTools.MethodDelegate<Action<MonsterAI>>(
        AccessTools.Method(typeof(MonsterAI), "Wakeup"));
    /// <summary>
    /// Tick calls this for each AI directly while Begin has the AI components disabled.
    /// </summary>
    private static readonly Action<BaseAI, float> Regenerate = AccessTools.MethodDelegate<Action<BaseAI, float>>(
        AccessTools.Method(typeof(BaseAI), "UpdateRegeneration"));

    internal readonly Player Player;
    internal readonly Character Mob;
    /// <summary>
    /// The player's position at construction: Tick holds the body here, and the map code reports it
    /// as the player's position.
    /// </summary>
    internal readonly Vector3 Anchor;
    internal readonly string Prefab;
    /// <summary>
    /// Stays null until ReadInput runs on a later frame than the constructor, so every use guards
    /// it with a null check.
    /// </summary>
    internal AttackSlots Attacks;

    private readonly BaseAI[] _ais;
    /// <summary>
    /// Matched to _ais by index so that Release can restore each AI's own enabled flag.
    /// </summary>
    private readonly bool[] _aiEnabled;
    private readonly Rigidbody _playerBody;
    private readonly RigidbodyConstraints _constraints;
    private readonly PlayerController _controller;
    private readonly bool _controllerEnabled;
    private readonly ZNetView _view;
    private readonly PossessionAlert _alert;
    /// <summary>
    /// Decides in ReadInput whether jump means climbing in flight or a ground jump.
    /// </summary>
    private readonly bool _canFly;
    private readonly Quaternion _bodyRotation;
    /// <summary>
    /// A reused hit buffer; any hits beyond 64 are dropped by RaycastNonAlloc.
    /// </summary>
    private readonly RaycastHit[] _aimHits = new RaycastHit[64];

    private float _yaw;
    private float _pitch;
    /// <summary>
    /// Camera orbit distance: the constructor clamps it to 3..25, and scrolling later clamps it to
    /// 1..40.
    /// </summary>
    private float _distance;
    private bool _ready;
    private bool _released;
    private bool _jumpPending;
    private bool _run;
    /// <summary>
    /// Whether run was held on the previous ReadInput, used to find the press edge in toggle-run
    /// mode.
    /// </summary>
    private bool _runPressed;
    /// <summary>
    /// -1 means no attack; 0, 1 and 2 are the Attack, SecondaryAttack and Block slots.
    /// </summary>
    private int _attackSlot = -1;
    private Vector3 _movement;
    /// <summary>
    /// The frame of construction; Attacks is built only on a later frame.
    /// </summary>
    private int _frame;

    internal Quaternion ViewRotation => Quaternion.Euler(_pitch, _yaw, 0f);

    internal Possession(Player player, Character mob, string prefab, Quaternion cameraRotation)
    {
        Player = player;
        Mob = mob;
        Prefab = prefab;
        Anchor = player.transform.position;
        _bodyRotation = player.transform.rotation;
        _playerBody = player.GetComponent<Rigidbody>();
        _constraints = _playerBody.constraints;
        _controller = player.GetComponent<PlayerController>();
        _controllerEnabled = _controller && _controller.enabled;
        _view = mob.GetComponent<ZNetView>();
        _ais = mob.GetComponents<BaseAI>();
        _aiEnabled = _ais.Select(ai => ai.enabled).ToArray();
        _alert = new PossessionAlert(_view, _ais);
        _canFly = mob.m_flying || _ais.Any(ai => ai.m_randomFly);
        _yaw = cameraRotation.eulerAngles.y;
        // eulerAngles.x runs from 0 to 360, and DeltaAngle maps, for example, 350 to -10 so that
        // the ±85 clamp in ReadInput works on it.
        _pitch = Mathf.DeltaAngle(0f, cameraRotation.eulerAngles.x);
        // For example, a radius of 1 and a height of 2 give 1*3+2 = 5, kept inside 3..25.
        _distance = Mathf.Clamp(mob.GetRadius() * 3f + mob.GetHeight(), 3f, 25f);
        _frame = Time.frameCount;
    }

    internal void Begin()
    {
        Player.m_autoRun = false;
        // Zeroes every player control so that no held input or auto-run carries over to the frozen
        // character.
        Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        if (_controller) _controller.enabled = false;
        _playerBody.linearVelocity = Vector3.zero;
        _playerBody.angularVelocity = Vector3.zero;
        // FreezeAll keeps physics from moving the body, and Tick also resets its position each
        // tick.
        _playerBody.constraints = RigidbodyConstraints.FreezeAll;
        foreach (BaseAI ai in _ais)
        {
            // Monster AIs are woken before they are disabled.
            if (ai is MonsterAI monster) Wake(monster);
            ai.enabled = false;
        }
        _alert.Apply();
        // Free-fly mode is turned off because UpdateCamera places the camera itself.
        if (GameCamera.InFreeFly()) GameCamera.instance.ToggleFreeFly();
        Mob.SetMoveDir(Vector3.zero);
        Mob.SetRun(false);
        Mob.SetWalk(false);
    }

    /// <summary>
    /// The checks run in order and the first one that fails sets the reason. It returns true only
    /// if the player is still the local player with the network up, is alive and not teleporting,
    /// the mob is alive, and this client owns the mob's view.
    /// </summary>
    internal bool CheckValid(out string reason)
    {
        reason = null;
        if (!Player || Player != Player.m_localPlayer || !ZNetScene.instance || !ZNet.instance)
            reason = "Zakonczono sesje sterowania.";
        else if (Player.IsDead() || Player.GetHealth() <= 0f || Player.IsTeleporting())
            reason = "Powrot: postac gracza zginela lub rozpoczela teleportacje.";
        else if (!Mob || Mob.IsDead() || Mob.GetHealth() <= 0f)
            reason = "Mob zginal. Wracasz do swojej postaci.";
        else if (!_view || !_view.IsValid() || !_view.IsOwner())
            reason = "Powrot: utracono sieciowa kontrole nad mobem.";
        return reason == null;
    }

    /// <summary>
    /// True only when none of the console, focused chat, menu, text input, inventory, store, map,
    /// build selection, radial or popup is open.
    /// </summary>
    internal static bool InputAllowed()
    {
        return !Console.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus())
            && !Menu.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible()
            && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial() && !UnifiedPopup.IsVisible();
    }

    internal void ReadInput()
    {
        // On the first call in a frame after construction, it builds the attack slots and logs
        // what each slot maps to.
        if (!_ready && Time.frameCount > _frame)
        {
            Attacks = new AttackSlots(Mob);
            _ready = true;
            PlayAsMobPlugin.Log.LogInfo($"{Prefab}: Attack={Attacks.Describe(0)}; Secondary={Attacks.Describe(1)}; Block={Attacks.Describe(2)}");
        }
        // While a UI has the input, the stored state is cleared so the mob stops instead of
        // repeating its last command.
        if (!InputAllowed())
        {
            _movement = Vector3.zero;
            _attackSlot = -1;
            _jumpPending = false;
            _run = false;
            return;
        }

        Vector2 look;
        if (ZInput.IsMouseActive())
        {
            look = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
            if (PlayerController.m_invertMouse) look.y = -look.y;
        }
        else
        {
            // The stick gives a rate rather than a delta, so it is scaled by frame time: 110
            // degrees per second at a sensitivity of 1.
            look = new Vector2(InputAxes.RightX(), -InputAxes.RightY()) * (110f * Time.deltaTime * PlayerController.m_gamepadSens);
            if (PlayerController.m_invertCameraX) look.x = -look.x;
            if (PlayerController.m_invertCameraY) look.y = -look.y;
        }
        _yaw = Mathf.Repeat(_yaw + look.x, 360f);
        // Pitch subtracts look.y so that an upward input lowers the X angle, which tilts the view
        // up.
        _pitch = Mathf.Clamp(_pitch - look.y, -85f, 85f);
        // Scrolling forward moves the camera in, at 20 units per unit of scroll.
        _distance = Mathf.Clamp(_distance - (ZInput.GetMouseScrollWheel() * 20f), 1f, 40f);

        // Stick and keys are summed and then clamped. For example, W with D gives (1,0,1), length
        // 1.41, which becomes about (0.71,0,0.71).
        Vector3 input = new(InputAxes.LeftX(), 0f, -InputAxes.LeftY());
        if (ZInput.GetButton("Forward")) input.z += 1f;
        if (ZInput.GetButton("Backward")) input.z -= 1f;
        if (ZInput.GetButton("Right")) input.x += 1f;
        if (ZInput.GetButton("Left")) input.x -= 1f;
        input = Vector3.ClampMagnitude(input, 1f);
        // WASD always follows the camera yaw.
        _movement = Quaternion.Euler(0f, _yaw, 0f) * input;

        bool jump = Button("Jump");
        bool crouch = Button("Crouch");
        // A flying-capable mob climbs while jump is held and descends with crouch. It takes off on
        // the first jump, and the vector is clamped again so diagonal climbing stays at length 1.
        // Otherwise only the jump press edge sets _jumpPending.
        if (_canFly && (Mob.IsFlying() || jump))
        {
            if (!Mob.IsFlying()) Mob.TakeOff();
            _movement.y = jump ? 1f : crouch ? -1f : 0f;
            _movement = Vector3.ClampMagnitude(_movement, 1f);
        }
        else if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
        {
            _jumpPending = true;
        }

        bool runHeld = Button("Run");
        // In toggle mode _run flips only when run goes from released to held, so holding the
        // button flips it once.
        _run = ZInput.ToggleRun ? (_run ^ (runHeld && !_runPressed)) : runHeld;
        _runPressed = runHeld;
        // Block takes priority over SecondaryAttack, which takes priority over Attack; an input
        // delay suppresses all three.
        _attackSlot = PlayerController.HasInputDelay ? -1
            : Button("Block") ? 2
            : Button("SecondaryAttack") ? 1
            : Button("Attack") ? 0 : -1;
    }

    /// <summary>
    /// Checks both the keyboard binding and the gamepad binding, which carries a "Joy" prefix.
    /// </summary>
    private static bool Button(string name) => ZInput.GetButton(name) || ZInput.GetButton("Joy" + name);

    internal void Tick(float dt)
    {
        // The alert is reapplied every tick, so AI or network changes to it do not last while the
        // mob is possessed.
        _alert.Apply();
        _playerBody.position = Anchor;
        _playerBody.rotation = _bodyRotation;
        _playerBody.linearVelocity = Vector3.zero;
        _playerBody.angularVelocity = Vector3.zero;
        ApplyControls(_movement, _run, _jumpPending, _attackSlot);
        // The pending jump is used once; the next one needs another press edge in ReadInput.
        _jumpPending = false;
        foreach (BaseAI ai in _ais)
        {
            if (ai) Regenerate(ai, dt);
        }
    }

    internal void ApplyControls(Vector3 movement, bool run, bool jump, int attackSlot)
    {
        Mob.SetLookDir(ViewRotation * Vector3.forward, 0f);
        Mob.SetMoveDir(movement);
        Mob.SetRun(run);
        // A flying mob ignores jump, because in flight jump already feeds upward movement.
        if (jump && !Mob.IsFlying()) Mob.Jump();
        // The held slot is updated on every call, including -1, which lets a held attack end; an
        // attack is tried only when a slot is chosen.
        Attacks?.UpdateHeldSlot(attackSlot);
        if (attackSlot >= 0) Attacks?.TryAttack(attackSlot);
    }

    internal Vector3 AimDirection(Vector3 from)
    {
        Transform head = GameCamera.instance.transform;
        // Falls back to a point 200 units along the view when the ray hits nothing usable.
        Vector3 point = head.position + (ViewRotation * Vector3.forward * 200f);
        Vector3 direction = ViewRotation * Vector3.forward;
        // Ray from the camera, not the mob, so shots land where the crosshair points; the default
        // layers leave out layer 2, Ignore Raycast.
        int count = Physics.RaycastNonAlloc(head.position, direction, _aimHits, 200f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float best = 200f;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _aimHits[i];
            // RaycastNonAlloc returns hits in no set order, so the nearest one is tracked by hand,
            // skipping colliders of the mob or the player.
            if (hit.distance >= best || hit.collider.transform.IsChildOf(Mob.transform) || hit.collider.transform.IsChildOf(Player.transform))
                continue;
            best = hit.distance;
            point = hit.point;
        }
        // The direction runs from the caller's point, such as the mob's muzzle, to the aimed
        // point.
        return (point - from).normalized;
    }

    // Follows the monster and aim while retaining ordinary sphere-cast camera obstruction behavior.
    internal void UpdateCamera(GameCamera camera)
    {
        Vector3 centerPoint = Mob.GetCenterPoint();
        float height = Mob.GetHeight() * Mob.transform.lossyScale.y;
        // The pivot sits above the mob's center by a quarter of its scaled height, kept within
        // 0.3..3; for example, height 2 gives 0.5.
        Vector3 pivot = centerPoint + (Vector3.up * Mathf.Clamp(height * 0.25f, 0.3f, 3f));
        Vector3 back = ViewRotation * Vector3.back;
        float distance = _distance;
        if (Physics.SphereCast(pivot, 0.25f, back, out RaycastHit hit, distance, camera.m_blockCameraMask, QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(0.05f, hit.distance - 0.15f);
        camera.transform.SetPositionAndRotation(pivot + (back * distance), ViewRotation);
    }

    internal void Release()
    {
        // Guarded so that repeated calls restore state only once.
        if (_released) return;
        _released = true;
        if (_playerBody)
        {
            _playerBody.constraints = _constraints;
            _playerBody.linearVelocity = Vector3.zero;
            _playerBody.angularVelocity = Vector3.zero;
        }
        if (_controller) _controller.enabled = _controllerEnabled;
        _alert.Release();
        for (int i = 0; i < _ais.Length; i++)
        {
            if (_ais[i]) _ais[i].enabled = _aiEnabled[i];
        }
        Attacks?.UpdateHeldSlot(-1);
        // Only the owner of the mob's view resets its movement.
        if (Mob && _view && _view.IsValid() && _view.IsOwner())
        {
            Mob.SetMoveDir(Vector3.zero);
            Mob.SetRun(false);
        }
        // Puts the network reference position back on the player's body.
        if (Player && ZNet.instance) ZNet.instance.SetReferencePosition(Player.transform.position);
        PlayerController.SetTakeInputDelay(0.25f);
    }
}
