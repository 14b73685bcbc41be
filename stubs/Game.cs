// Stand-in for the game that PlayAsMob plugs into, which can't be had here: the members its code calls,
// under the names its Harmony patches bind, written from those callers; plus what the host drives
// (World.Build, ZInput.Hold, the visibility and busy flags, peers, ownership).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public readonly List<string> m_lines = new();
    public void AddString(string text) => m_lines.Add(text);
    /// <summary>Runs a typed line: split on spaces, Args[0] names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = text.Split(' ');
        if (commands.TryGetValue(args[0], out var command)) command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text, Context = this });
        else AddString("Nieznane polecenie: " + args[0]);
    }
    public class ConsoleEventArgs { public string[] Args; public string FullLine; public Terminal Context; }
    public class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly Func<ConsoleEventArgs, object> m_action; private readonly Func<List<string>> m_tabOptionsFetcher; private readonly bool m_alwaysRefreshTabOptions; private List<string> m_tabOptions;
        public ConsoleCommand(string command, string description, Func<ConsoleEventArgs, object> action, Func<List<string>> optionsFetcher = null, bool alwaysRefreshTabOptions = false)
        { Command = command; Description = description; m_action = action; m_tabOptionsFetcher = optionsFetcher; m_alwaysRefreshTabOptions = alwaysRefreshTabOptions; commands[command] = this; }
        public object RunAction(ConsoleEventArgs args) => m_action(args);
        public List<string> GetTabOptions() { if (m_tabOptions == null || m_alwaysRefreshTabOptions) m_tabOptions = m_tabOptionsFetcher?.Invoke(); return m_tabOptions; }
    }
}
public class Console : Terminal
{
    public static Console instance; public static bool m_visible;
    public static bool IsVisible() => m_visible;
    private void Awake() => instance = this;
}
// The windows below are never open here; the console's and the menu's visibility is set by the host.
public class Chat : Terminal { public static Chat instance; public bool HasFocus() => false; }
public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class TextInput { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class Hud { public static bool IsPieceSelectionVisible() => false; public static bool InRadial() => false; }
public static class UnifiedPopup { public static bool IsVisible() => false; }
public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

/// <summary>What the host presses: held buttons (down on their first frame), mouse, wheel and sticks.</summary>
public static class ZInput
{
    private static readonly HashSet<string> s_held = new(); private static int s_pressFrame;
    public static bool ToggleRun, m_mouseActive = true; public static Vector2 m_mouseDelta; public static float m_scroll, m_leftX, m_leftY, m_rightX, m_rightY;
    /// <summary>Holds exactly these buttons from the next frame on; none releases all.</summary>
    public static void Hold(params string[] buttons) { s_held.Clear(); s_held.UnionWith(buttons); s_pressFrame = Time.frameCount + 1; }
    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_held.Contains(name) && Time.frameCount == s_pressFrame;
    public static bool IsMouseActive() => m_mouseActive;
    public static Vector2 GetMouseDelta() => m_mouseDelta;
    public static float GetMouseScrollWheel() => m_scroll;
    public static float GetJoyLeftStickX(bool smooth = true) => m_leftX;
    public static float GetJoyLeftStickY(bool smooth = true) => m_leftY;
    public static float GetJoyRightStickX(bool smooth = true) => m_rightX;
    public static float GetJoyRightStickY(bool smooth = true) => m_rightY;
}
public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f, m_gamepadSens = 1f; public static bool m_invertMouse, m_invertCameraX, m_invertCameraY;
    private static float s_inputDelayEnd;
    public static bool HasInputDelay => Time.time < s_inputDelayEnd;
    public static void SetTakeInputDelay(float delay) => s_inputDelayEnd = Time.time + delay;
    private void FixedUpdate()
    {
        var player = GetComponent<Player>(); if (!player.TakeInput()) return;
        var move = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f, (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        player.SetControls(move, false, false, false, false, false, false, ZInput.GetButtonDown("Jump"), false, ZInput.GetButton("Run"), false, false);
    }
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new();
    public float m_health = 100f, m_speed = 4f, m_runSpeed = 8f, m_walkSpeed = 1.6f, m_jumpForce = 8f, m_radius = 0.5f, m_height = 2f;
    public bool m_flying;
    /// <summary>Busy states, set by the host.</summary>
    public bool m_teleporting, m_inCutscene, m_attached, m_inDodge;
    private int m_level = 1; private float m_hp, m_fallSpeed; private bool m_isFlying, m_run, m_walk; private Vector3 m_moveDir, m_lookDir;
    protected virtual void Awake() { m_hp = GetMaxHealth(); s_characters.Add(this); }
    private void OnDestroy() => s_characters.Remove(this);
    public int GetLevel() => m_level; public void SetLevel(int level) => m_level = level;
    public float GetHealth() => m_hp; public void SetHealth(float health) => m_hp = health; public float GetMaxHealth() => m_health * m_level;
    public bool IsDead() => m_hp <= 0f;
    public bool IsTeleporting() => m_teleporting; public bool InCutscene() => m_inCutscene; public bool IsAttached() => m_attached; public bool InDodge() => m_inDodge;
    public virtual bool InAttack() => false;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir; public void SetLookDir(Vector3 dir, float transitionTime) => m_lookDir = dir;
    public void SetRun(bool run) => m_run = run; public void SetWalk(bool walk) => m_walk = walk;
    public bool IsFlying() => m_isFlying; public void TakeOff() => m_isFlying = true;
    /// <summary>Only from the ground (height 0); gravity brings it back down.</summary>
    public void Jump() { if (!m_isFlying && transform.position.y <= 0f) m_fallSpeed = -m_jumpForce; }
    public float GetRadius() => m_radius; public float GetHeight() => m_height;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (m_height * 0.9f);
    private bool AlwaysRotateCamera() => false;
    protected virtual void FixedUpdate() => UpdateMotion(Time.fixedDeltaTime);
    /// <summary>
    /// Moves the transform directly over a flat floor at height 0, falling at 20 units/s², where
    /// the game moves characters through physics. For example, a jump force of 8 with 0.02 s frames
    /// gains 0.4 a frame, so the character rises for 20 frames before falling back.
    /// </summary>
    private void UpdateMotion(float dt)
    {
        var move = m_moveDir; if (!m_isFlying) move.y = 0f;
        var p = transform.position + move * ((m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed) * dt);
        if (!m_isFlying) { m_fallSpeed += 20f * dt; p.y -= m_fallSpeed * dt; if (p.y <= 0f) { p.y = 0f; m_fallSpeed = 0f; } }
        var face = AlwaysRotateCamera() ? m_lookDir : move; face.y = 0f;
        if (face.magnitude > 0.01f) transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg, 0f);
        transform.position = p;
    }
}
public class Humanoid : Character
{
    public GameObject[] m_defaultItems = Array.Empty<GameObject>(); public ItemDrop m_unarmedWeapon;
    /// <summary>The direction of the last projectile fired.</summary>
    public Vector3 m_lastProjectileDir;
    private Inventory m_inventory; private ItemDrop.ItemData m_rightItem; private Attack m_currentAttack;
    protected override void Awake()
    {
        base.Awake(); m_inventory = new Inventory();
        foreach (var prefab in m_defaultItems) { var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; m_inventory.GetAllItems().Add(item); }
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null);
    /// <summary>
    /// Any item in the inventory goes into the single right-hand slot here, with no check of its
    /// kind, while the game sorts items into their own slots.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item) { if (!m_inventory.GetAllItems().Contains(item)) return false; m_rightItem = item; return true; }
    public void UnequipItem(ItemDrop.ItemData item) { if (item != null && m_rightItem == item) m_rightItem = null; }
    public override bool InAttack() => m_currentAttack != null;
    /// <summary>Runs a copy of the current weapon's attack for its duration.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (InAttack() || weapon == null || !(secondaryAttack ? weapon.HaveSecondaryAttack() : weapon.HavePrimaryAttack())) return false;
        m_currentAttack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Start(this);
        weapon.m_lastAttackTime = Time.time; return true;
    }
    protected override void FixedUpdate() { base.FixedUpdate(); if (m_currentAttack != null && m_currentAttack.Update(Time.fixedDeltaTime)) m_currentAttack = null; }
}
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_autoRun; public string m_lastMessage;
    protected override void Awake() { base.Awake(); m_localPlayer = this; }
    /// <summary>
    /// Keeps only the last text for the host to read and shows nothing, unlike the game, which puts
    /// the message on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;
    /// <summary>
    /// Checks only the console and the menu here; the game's check also refuses input while other
    /// windows, such as chat or the inventory, are open.
    /// </summary>
    public bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible();
    private void PlayerAttackInput(float dt) { if (ZInput.GetButton("Attack")) StartAttack(null, false); }
    private void Update() { if (TakeInput()) PlayerAttackInput(Time.deltaTime); if (ZNet.instance) ZNet.instance.SetReferencePosition(transform.position); }
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    { SetMoveDir(movedir); SetRun(run); m_autoRun = autoRun; if (jump) Jump(); }
}
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None }
    public AttackType m_attackType; public bool m_loopingAttack; public float m_duration = 0.5f;
    private Humanoid m_character; private float m_time; private bool m_stopped;
    internal Attack Start(Humanoid character)
    {
        var attack = (Attack)MemberwiseClone(); attack.m_character = character;
        if (m_attackType == AttackType.Projectile) { attack.GetProjectileSpawnPoint(out _, out var aimDir); character.m_lastProjectileDir = aimDir; }
        return attack;
    }
    /// <summary>True once the attack is over: stopped, or past its duration when not looping.</summary>
    internal bool Update(float dt) { m_time += dt; return m_stopped || (!m_loopingAttack && m_time >= m_duration); }
    public void Stop() => m_stopped = true;
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir) { spawnPoint = m_character.GetEyePoint(); aimDir = m_character.transform.forward; }
}
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friends }
        public SharedData m_shared = new(); public GameObject m_dropPrefab; public float m_lastAttackTime = -1000f;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool HavePrimaryAttack() => m_shared.m_attack.m_attackType != Attack.AttackType.None;
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack.m_attackType != Attack.AttackType.None;
        public bool IsWeapon() => HavePrimaryAttack() || HaveSecondaryAttack();
        public class SharedData { public string m_name = ""; public Attack m_attack = new(), m_secondaryAttack = new() { m_attackType = Attack.AttackType.None }; public AiTarget m_aiTargetType; public float m_aiAttackInterval; }
    }
}
public class Inventory { private readonly List<ItemDrop.ItemData> m_items = new(); public List<ItemDrop.ItemData> GetAllItems() => m_items; }
public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// m_alerted is never set here, so IsAlerted is always false, and this AI neither moves nor
    /// picks targets; regeneration is all it does, unlike the game's AI.
    /// </summary>
    public bool m_randomFly; private bool m_alerted = false; private Character m_character;
    protected virtual void Awake() => m_character = GetComponent<Character>();
    public bool IsAlerted() => m_alerted;
    /// <summary>Heals 1% of the maximum health a second.</summary>
    private void UpdateRegeneration(float dt) { if (!m_character.IsDead()) m_character.SetHealth(Mathf.Min(m_character.GetMaxHealth(), m_character.GetHealth() + m_character.GetMaxHealth() * 0.01f * dt)); }
    private void Update() => UpdateRegeneration(Time.deltaTime);
}
public class MonsterAI : BaseAI { public bool m_sleeping = true; private void Wakeup() => m_sleeping = false; }

public record struct Vector2i(int x, int y);
public record struct ZDOID(long UserID, uint ID) { public static ZDOID None => default; public bool IsNone() => UserID == 0 && ID == 0; }
public static class ZDOVars { public static readonly string s_alert = "alert"; }
public class ZDO
{
    public ZDOID m_uid; public long m_owner; private Vector3 m_position; private readonly Dictionary<string, bool> m_bools = new();
    public bool GetBool(string name, bool defaultValue = false) => m_bools.TryGetValue(name, out var value) ? value : defaultValue;
    public void Set(string name, bool value) => m_bools[name] = value;
    public Vector3 GetPosition() => m_position; public void SetPosition(Vector3 position) => m_position = position;
    public bool IsOwner() => m_owner == ZDOMan.instance.m_sessionID;
    /// <summary>Hands the object to another session (the host or a test does it).</summary>
    public void SetOwner(long owner) => m_owner = owner;
}
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID; private uint m_nextUid; private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public ZDO CreateNewZDO(Vector3 position) { var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextUid), m_owner = m_sessionID }; zdo.SetPosition(position); m_objectsByID[zdo.m_uid] = zdo; return zdo; }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    /// <summary>Objects within `area` zones of the sector go to the near list, those within twice that to the far list.</summary>
    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition()); var distance = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (distance <= area) sectorObjects.Add(zdo); else if (distance <= area * 2) distantSectorObjects.Add(zdo);
        }
    }
}
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() { m_zdo = ZDOMan.instance.CreateNewZDO(transform.position); ZNetScene.instance.m_instances[m_zdo] = this; }
    private void LateUpdate() { if (IsValid() && IsOwner()) m_zdo.SetPosition(transform.position); }
    public bool IsValid() => m_zdo != null; public bool IsOwner() => m_zdo.IsOwner(); public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
}
public class ZNetPeer
{
    public ZDOID m_characterID; public Dictionary<string, string> m_serverSyncedPlayerData = new(); public Vector3 m_refPos; public bool m_publicRefPos = true, m_ready;
    public bool IsReady() => m_ready;
}
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connected }
    public struct PlayerInfo { public ZDOID m_characterID; public bool m_publicPosition; public Vector3 m_position; }
    public static ZNet instance; private static ConnectionStatus s_connectionStatus;
    public Dictionary<string, string> m_serverSyncedPlayerData = new(); public List<ZNetPeer> m_peers = new();
    private readonly List<PlayerInfo> m_players = new(); private Vector3 m_referencePosition;
    private void Awake() { instance = this; s_connectionStatus = ConnectionStatus.Connected; }
    public static ConnectionStatus GetConnectionStatus() => s_connectionStatus;
    public void Shutdown() => s_connectionStatus = ConnectionStatus.None;
    /// <summary>
    /// Always true here; in the game only the hosting instance reports true.
    /// </summary>
    public bool IsServer() => true;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public int GetSyncedSimulationDistance() => 2;
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public List<ZNetPeer> GetPeers() => m_peers;
    private void Update() => UpdatePlayerList();
    /// <summary>The host at its reference position, then each ready peer at its own.</summary>
    private void UpdatePlayerList()
    {
        m_players.Clear(); m_players.Add(new PlayerInfo { m_characterID = LocalPlayerCharacterID, m_publicPosition = true, m_position = m_referencePosition });
        foreach (var peer in m_peers.Where(p => p.IsReady())) m_players.Add(new PlayerInfo { m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos });
    }
}
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance; public readonly HashSet<Vector2i> m_zones = new();
    private void Awake() => instance = this;
    public static Vector2i GetZone(Vector3 point) => new(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    /// <summary>Creates the 3x3 zones around the point; true when any was new.</summary>
    private bool CreateLocalZones(Vector3 point)
    {
        var centre = GetZone(point); var created = false;
        for (var x = -1; x <= 1; x++) for (var y = -1; y <= 1; y++) created |= m_zones.Add(new Vector2i(centre.x + x, centre.y + y));
        return created;
    }
    private void Update() { if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected) CreateLocalZones(ZNet.instance.GetReferencePosition()); }
}
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    /// <summary>The near and far lists of the last Update.</summary>
    public List<ZDO> m_nearObjects = new(), m_farObjects = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private void Awake() => instance = this;
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance.m_zones.Contains(ZoneSystem.GetZone(point));
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) { m_instances.Remove(view.GetZDO()); ZDOMan.instance.DestroyZDO(view.GetZDO()); view.ResetZDO(); }
        Object.Destroy(go);
    }
    /// <summary>Passes the objects around the reference position to CreateObjects, then unloads live objects in neither list.</summary>
    private void Update()
    {
        var near = new List<ZDO>(); var far = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(), near, far);
        CreateObjects(near, far);
        foreach (var (zdo, view) in m_instances.ToList()) if (!near.Contains(zdo) && !far.Contains(zdo)) { m_instances.Remove(zdo); Object.Destroy(view.gameObject); }
    }
    // Every object here keeps its instance until it is unloaded, so there is nothing to create; the lists are kept.
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentFarObjects) { m_nearObjects = currentNearObjects; m_farObjects = currentFarObjects; }
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public int m_blockCameraMask = 1; public float m_distance = 4f; public AudioListener m_listner; private bool m_freeFly;
    private void Awake() => instance = this;
    public static bool InFreeFly() => instance && instance.m_freeFly;
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;
    private void LateUpdate() { UpdateCamera(Time.deltaTime); UpdateListner(); }
    /// <summary>Behind the local player at eye height; in free fly the camera stays where it is put.</summary>
    private void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer; if (m_freeFly || !player) return;
        var rotation = player.transform.rotation; transform.SetPositionAndRotation(player.GetEyePoint() - rotation * Vector3.forward * m_distance, rotation);
    }
    private void UpdateListner() { if (m_listner) m_listner.transform.position = transform.position; }
}

/// <summary>The small world that the example and the tests share; a new Build replaces the old world.</summary>
public static class World
{
    public static void Build()
    {
        foreach (var old in GameObject.s_live.ToArray()) Object.Destroy(old);
        Console.m_visible = Menu.m_visible = false; ZInput.Hold(); ZInput.m_mouseDelta = default; PlayerController.SetTakeInputDelay(0f);
        new ZDOMan(1);
        var net = new GameObject("_NetScene"); net.AddComponent<ZNet>(); net.AddComponent<ZoneSystem>(); var scene = net.AddComponent<ZNetScene>();
        var camera = new GameObject("Main Camera").AddComponent<GameCamera>(); var listener = new GameObject("Listener").AddComponent<AudioListener>();
        listener.transform.parent = camera.transform; camera.m_listner = listener;
        new GameObject("Console").AddComponent<Console>();
        var player = new GameObject("Player") { layer = 9 }.AddComponent<Player>(); player.m_unarmedWeapon = Item("player_unarmed", Attack.AttackType.Horizontal, 0f).GetComponent<ItemDrop>();
        player.gameObject.AddComponent<Rigidbody>(); player.gameObject.AddComponent<PlayerController>(); player.gameObject.AddComponent<SphereCollider>().center = Vector3.up; player.gameObject.AddComponent<ZNetView>();
        var obstacle = new GameObject("Rock").AddComponent<SphereCollider>(); obstacle.radius = 1f; obstacle.transform.position = new Vector3(0f, 3f, -14f);
        var troll = Creature<Humanoid, MonsterAI>("Troll", 600f, 1f, 4f);
        troll.GetComponent<Humanoid>().m_defaultItems = new[] { Item("troll_throw", Attack.AttackType.Projectile, 4f), Item("troll_punch", Attack.AttackType.Horizontal, 1f), Item("troll_groundslam", Attack.AttackType.Vertical, 2f) };
        var bat = Creature<Character, MonsterAI>("Bat", 20f, 0.3f, 0.6f); bat.GetComponent<Character>().m_flying = true; bat.GetComponent<BaseAI>().m_randomFly = true;
        var playerPrefab = new GameObject("Player", true); playerPrefab.AddComponent<Player>(); playerPrefab.AddComponent<ZNetView>();
        var tree = new GameObject("Beech", true); tree.AddComponent<ZNetView>();
        scene.m_prefabs.AddRange(new[] { troll, playerPrefab, Creature<Character, BaseAI>("Deer", 50f, 0.5f, 1.5f), tree, bat });
        Frame.Step();
    }
    private static GameObject Item(string name, Attack.AttackType type, float interval)
    {
        var item = new GameObject(name, true);
        item.AddComponent<ItemDrop>().m_itemData.m_shared = new() { m_name = "$item_" + name, m_attack = new() { m_attackType = type }, m_aiAttackInterval = interval };
        return item;
    }
    private static GameObject Creature<TCharacter, TAI>(string name, float health, float radius, float height) where TCharacter : Character where TAI : BaseAI
    {
        var go = new GameObject(name, true) { layer = 9 }; var c = go.AddComponent<TCharacter>(); c.m_health = health; c.m_radius = radius; c.m_height = height;
        go.AddComponent<TAI>(); go.AddComponent<ZNetView>(); var collider = go.AddComponent<SphereCollider>(); collider.radius = radius; collider.center = Vector3.up * (height / 2f);
        return go;
    }
}
