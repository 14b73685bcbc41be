/*
 * Lets the local player take control of a freshly spawned creature through a console command, then
 * hands the player's own character back when control ends. The plugin parses the command, spawns
 * and levels the creature, and stores the one active possession in a static field. Update,
 * FixedUpdate, OnGUI and every Harmony patch read that field. While it is set, the patches freeze
 * the player body, send camera, listener, reference position and projectile aim to the creature,
 * and keep the world loaded around the possession's anchor. End is the shared teardown path for
 * exit, errors, disable, destroy and network shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PlayAsMob
{
    [BepInPlugin(Id, "PlayAsMob", "1.0.4")]
    public sealed class PlayAsMobPlugin : BaseUnityPlugin
    {
        public const string Id = "com.calrarex.playasmob";
        /// <summary>
        /// Current holds the single active possession, and null means none. Every patch below
        /// compares its instance against Current's Player or Mob, so only those two characters are
        /// affected.
        /// </summary>
        internal static Possession Current; internal static BepInEx.Logging.ManualLogSource Log;
        private static PlayAsMobPlugin _instance; private Harmony _harmony; private ConfigEntry<bool> _showHud; private GUIStyle _hudStyle;
        /// <summary>
        /// Binds the HUD option, applies every Harmony patch in this assembly and registers the
        /// console command. Tab options are refreshed on each request, so prefab names appear once
        /// ZNetScene exists.
        /// </summary>
        private void Awake()
        {
            _instance = this; Log = Logger;
            _showHud = Config.Bind("General", "ShowMobHud", true, "Show creature health and its three attack slots while possessing.");
            _harmony = new Harmony(Id); _harmony.PatchAll(typeof(PlayAsMobPlugin).Assembly);
            new Terminal.ConsoleCommand("playasmob", "Control a creature: playasmob <prefab> [level=1] | exit | attacks | help", Execute, optionsFetcher: Options, alwaysRefreshTabOptions: true);
            Logger.LogInfo("PlayAsMob 1.0.4: registered playasmob; native creatures, levels and attacks (compatible stick input API).");
        }
        /// <summary>
        /// A prefab counts as a creature only if it has Character and BaseAI and has no Player
        /// component. A null or destroyed prefab fails the first Unity bool check.
        /// </summary>
        internal static bool IsMob(GameObject prefab) => prefab && prefab.GetComponent<Character>() && !prefab.GetComponent<Player>() && prefab.GetComponent<BaseAI>();
        private static List<string> Options() {
            var names = new List<string>{"exit", "attacks", "help"};
            // Creature names are added only after a scene is loaded, with duplicates removed and
            // names sorted after the three fixed subcommands.
            if (ZNetScene.instance) names.AddRange(ZNetScene.instance.m_prefabs.Where(IsMob).Select(p => p.name).Distinct().OrderBy(n => n));
            return names;
        }
        /// <summary>
        /// The exit, attacks and help subcommands are handled before the enabled check, so exit
        /// still works while the plugin is disabled. Spawning then requires a loaded world, an idle
        /// player, a matching creature prefab and a ready area at the camera.
        /// </summary>
        internal static object Execute(Terminal.ConsoleEventArgs args) {
            CommandOptions options; string error;
            if (!CommandOptions.TryParse(args.Args, out options, out error)) return Reply(args, error, false);
            if (options.Help) return Reply(args, "playasmob <prefab> [poziom=1] | exit | attacks\nPrzyklad: playasmob troll 2 = troll z 1 gwiazdka. Tab podpowiada nazwy.\nAtak / silny atak / blok uruchamiaja ataki moba. Exit oddaje moba AI.");
            if (options.Exit) { if (Current == null) return Reply(args, "Nie sterujesz mobem."); End("Wracasz do swojej postaci. Mob jest teraz sterowany przez AI."); return true; }
            if (options.Attacks) { if (Current?.Attacks == null) return Reply(args, "Brak aktywnego moba lub jego ataki jeszcze sie inicjalizuja.", false); return Reply(args, "Atak: " + Current.Attacks.Describe(0) + "\nSilny atak: " + Current.Attacks.Describe(1) + "\nBlok: " + Current.Attacks.Describe(2)); }
            if (!_instance || !_instance.isActiveAndEnabled) return Reply(args, "Plugin PlayAsMob jest wylaczony.", false);
            var player = Player.m_localPlayer; if (!player || !ZNetScene.instance || !GameCamera.instance) return Reply(args, "Najpierw wejdz do swiata.", false);
            if (player.IsDead() || player.GetHealth() <= 0f || player.IsTeleporting() || player.InCutscene() || player.IsAttached() || player.InAttack() || player.InDodge()) return Reply(args, "Zaczekaj do konca ataku, teleportacji lub sceny; zejdz z wierzchowca/pojazdu.", false);
            // Matching ignores case and takes the first prefab with that name, so "TROLL" finds
            // "Troll".
            var prefab = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p && string.Equals(p.name, options.Name, StringComparison.OrdinalIgnoreCase));
            if (!IsMob(prefab)) return Reply(args, "Nie znaleziono moba: " + options.Name + ". Uzyj Tab, aby wybrac nazwe prefabu.", false);
            var position = GameCamera.instance.transform.position; var rotation = GameCamera.instance.transform.rotation;
            if (!ZNetScene.instance.IsAreaReady(position)) return Reply(args, "Obszar przy kamerze nie jest jeszcze zaladowany.", false);
            GameObject clone = null;
            try {
                clone = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, rotation.eulerAngles.y, 0f));
                // Without valid network ownership the creature cannot be driven locally. The throw
                // lands in the catch, which destroys the clone.
                var mob = clone.GetComponent<Character>(); var netView = clone.GetComponent<ZNetView>(); if (!netView || !netView.IsValid() || !netView.IsOwner()) throw new InvalidOperationException("Brak kontroli sieciowej nad nowym mobem.");
                // Level is set before health so that full health uses the levelled maximum. Level
                // 2 shows as one star, as the reply computes with Level minus 1.
                mob.SetLevel(options.Level); mob.SetHealth(mob.GetMaxHealth());
                // End(null) silently releases any earlier possession before Current is replaced,
                // so two possessions never coexist.
                End(null); Current = new Possession(player, mob, prefab.name, rotation); Current.Begin(); PublicMapPosition.SetPossessing(true); ZNet.instance.SetReferencePosition(position);
                return Reply(args, "Sterujesz " + prefab.name + " (poziom " + options.Level + ", gwiazdki " + (options.Level - 1) + "). Powrot: playasmob exit");
            } catch (Exception ex) { End(null); if (clone && ZNetScene.instance) ZNetScene.instance.Destroy(clone); Log.LogError(ex); return Reply(args, "Nie udalo sie przejac moba: " + ex.Message, false); }
        }
        /// <summary>
        /// Prints to the console that issued the command and returns the given success flag, which
        /// is true by default.
        /// </summary>
        private static bool Reply(Terminal.ConsoleEventArgs args, string message, bool result=true) { args.Context.AddString(message); return result; }
        /// <summary>
        /// Current is cleared before Release, so a Release that throws or calls End again cannot
        /// tear down twice. The map flag is reset even when nothing was active, and a null message
        /// keeps the end silent.
        /// </summary>
        internal static void End(string message) {
            var old = Current; Current = null; PublicMapPosition.SetPossessing(false);
            if (old == null) return;
            try { old.Release(); } catch (Exception ex) { Log.LogError("Release failed: " + ex); }
            if (message != null) { Log.LogInfo(message); if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message); if (Console.instance) Console.instance.AddString(message); }
        }
        /// <summary>
        /// Each frame the possession is validated before input is read. A failed check or any
        /// exception ends control and restores the player.
        /// </summary>
        private void Update() { if (Current == null) return; try { string error; if (!Current.CheckValid(out error)) { End(error); return; } Current.ReadInput(); } catch (Exception ex) { Log.LogError(ex); End("Sterowanie przerwane po bledzie; przywrocono postac gracza."); } }
        /// <summary>
        /// Same guard as Update, but advances the possession by the fixed physics step.
        /// </summary>
        private void FixedUpdate() { if (Current == null) return; try { string error; if (!Current.CheckValid(out error)) { End(error); return; } Current.Tick(Time.fixedDeltaTime); } catch (Exception ex) { Log.LogError(ex); End("Sterowanie przerwane po bledzie; przywrocono postac gracza."); } }
        /// <summary>
        /// The HUD is hidden when the option is off, when the creature is gone, or when the console
        /// or menu is open.
        /// </summary>
        private void OnGUI() {
            var possession = Current;
            if (!_showHud.Value || possession == null || !possession.Mob || Console.IsVisible() || Menu.IsVisible()) return;
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            if (_hudStyle == null) _hudStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 15, wordWrap = true, padding = new RectOffset(12, 12, 10, 10) };
            var text = possession.Prefab + "  |  poziom " + possession.Mob.GetLevel() + "  |  HP " + Mathf.CeilToInt(possession.Mob.GetHealth()) + "/" + Mathf.CeilToInt(possession.Mob.GetMaxHealth());
            if (possession.Attacks != null) text += "\nAtak: " + possession.Attacks.Describe(0) + "\nSilny atak: " + possession.Attacks.Describe(1) + "\nBlok: " + possession.Attacks.Describe(2);
            text += "\nPowrot: playasmob exit";
            // Width is 620 or the screen width minus 30, whichever is smaller. Height follows the
            // wrapped text, and the box is centred 35 pixels above the bottom edge.
            var width = Mathf.Min(620f, Screen.width - 30f); var height = _hudStyle.CalcHeight(new GUIContent(text), width);
            GUI.Box(new Rect((Screen.width - width) / 2f, Screen.height - height - 35f, width, height), text, _hudStyle);
        }
        private void OnDisable() { End(null); }
        /// <summary>
        /// Unpatching after End stops the patches from running once no possession exists.
        /// </summary>
        private void OnDestroy() { End(null); _harmony?.UnpatchSelf(); }
    }
    /// <summary>
    /// The readers are resolved once, at type initialisation. If a method shape is missing,
    /// AxisBinding throws there.
    /// </summary>
    internal static class InputAxes { internal static readonly Func<float> RightX = AxisBinding.Create(typeof(ZInput), "GetJoyRightStickX"); internal static readonly Func<float> RightY = AxisBinding.Create(typeof(ZInput), "GetJoyRightStickY"); internal static readonly Func<float> LeftX = AxisBinding.Create(typeof(ZInput), "GetJoyLeftStickX"); internal static readonly Func<float> LeftY = AxisBinding.Create(typeof(ZInput), "GetJoyLeftStickY"); }
    /// <summary>
    /// Slots 0, 1 and 2 are the attack, strong attack and block buttons, matching the labels
    /// Execute prints.
    /// </summary>
    sealed class AttackSlots {
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// _next holds a round-robin index per slot, _activeSlot is the slot of the last started
        /// attack, and _nextAttack is a shared 0.2 second cooldown.
        /// </summary>
        private readonly Humanoid _mob; private readonly List<Entry>[] _slots = { new List<Entry>(), new List<Entry>(), new List<Entry>() }; private readonly int[] _next = new int[3]; private int _activeSlot = -1; private float _nextAttack;
        internal sealed class Entry { internal ItemDrop.ItemData Item; internal bool Secondary; internal string Name => (Item.m_dropPrefab ? Item.m_dropPrefab.name : Item.m_shared.m_name) + (Secondary ? " (secondary)" : ""); }
        /// <summary>
        /// A creature that is not a Humanoid leaves _mob null and all slots empty. The other
        /// methods then return early or describe no attack.
        /// </summary>
        internal AttackSlots(Character character) {
            _mob = character as Humanoid; if (!_mob) return;
            var items = new List<ItemDrop.ItemData>(_mob.GetInventory().GetAllItems());
            // The equipped weapon is added if the inventory lacks it, so it still gets slots.
            var current = _mob.GetCurrentWeapon(); if (current != null && !items.Contains(current)) items.Add(current);
            var entries = new List<Entry>();
            foreach (var item in items.Where(i => i.IsWeapon())) {
                if (item.HavePrimaryAttack()) entries.Add(new Entry { Item = item }); if (item.HaveSecondaryAttack()) entries.Add(new Entry { Item = item, Secondary = true });
            }
            // OrderBy is stable, so entries with equal rank keep their inventory order.
            entries = entries.OrderBy(Rank).ToList();
            // Entries are dealt in turn across the slots. With four entries, slot 0 gets entries 0
            // and 3, slot 1 gets entry 1 and slot 2 gets entry 2.
            for (var i=0;i<entries.Count;i++) _slots[i % 3].Add(entries[i]);
            // Empty slots borrow an entry. With one entry all three slots share it, and with two
            // entries slot 2 reuses entry 0.
            if (entries.Count > 0) for (var s=0;s<3;s++) if (_slots[s].Count == 0) _slots[s].Add(entries[s % entries.Count]);
        }
        /// <summary>
        /// A lower rank is placed earlier. The named troll attacks get -30, -20 and -10,
        /// enemy-targeted melee gets 0, enemy projectiles get 10, and any other AI target gets 20.
        /// </summary>
        private static int Rank(Entry e) {
            var name = e.Name.ToLowerInvariant(); if (name.Contains("troll_punch") || name.Contains("troll_log_swing")) return -30; if (name.Contains("troll_groundslam") || name.Contains("troll_log_slam")) return -20; if (name.Contains("troll_throw")) return -10;
            var attack = e.Secondary ? e.Item.m_shared.m_secondaryAttack : e.Item.m_shared.m_attack; if (e.Item.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy) return 20; if (attack.m_attackType != Attack.AttackType.Projectile) return 0; return 10;
        }
        internal string Describe(int slot) => _slots[slot].Count == 0 ? "brak ataku" : string.Join(" / ", _slots[slot].Select(e => e.Name));
        /// <summary>
        /// Changing to another slot stops a looping attack already in progress. Holding the same
        /// slot lets it continue.
        /// </summary>
        internal void UpdateHeldSlot(int slot) { if (!_mob || slot == _activeSlot) return; var attack = CurrentAttack(_mob); if (attack != null && attack.m_loopingAttack) attack.Stop(); }
        internal bool TryAttack(int slot) {
            // Gates run in this order: creature alive, shared cooldown over, not mid-attack, slot
            // not empty, and the chosen item's own AI attack interval elapsed.
            if (!_mob || _mob.IsDead() || Time.time < _nextAttack || _mob.InAttack() || _slots[slot].Count == 0) return false; var entries = _slots[slot]; var entry = entries[_next[slot] % entries.Count]; if (Time.time - entry.Item.m_lastAttackTime < entry.Item.m_shared.m_aiAttackInterval) return false;
            // The unarmed weapon is used by unequipping the current one. If equipping fails, the
            // attack is skipped without moving the rotation forward.
            if (_mob.GetCurrentWeapon() != entry.Item) { if (_mob.m_unarmedWeapon && entry.Item == _mob.m_unarmedWeapon.m_itemData) _mob.UnequipItem(_mob.GetCurrentWeapon()); else if (!_mob.EquipItem(entry.Item)) return false; }
            // The rotation and the cooldown advance only after StartAttack succeeds. A rejected
            // attack is therefore retried with the same entry.
            if (!_mob.StartAttack(null, entry.Secondary)) return false; _activeSlot = slot; _next[slot]=(_next[slot]+1)%entries.Count; _nextAttack = Time.time + 0.2f; return true;
        }
    }
    static class AxisBinding {
        /// <summary>
        /// Prefers a public static parameterless float method. Otherwise it accepts a single bool
        /// parameter with a default value and always passes that default. Any other shape throws
        /// MissingMethodException.
        /// </summary>
        internal static Func<float> Create(Type inputType, string name) {
            var method = inputType.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method != null && method.ReturnType == typeof(float)) return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), method);
            var optional = inputType.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(bool) }, null); var parameter = optional?.GetParameters()[0];
            if (optional != null && optional.ReturnType == typeof(float) && parameter != null && parameter.HasDefaultValue && parameter.DefaultValue is bool defaultValue) { var read = (Func<bool,float>)Delegate.CreateDelegate(typeof(Func<bool,float>), optional); return () => read(defaultValue); }
            throw new MissingMethodException(inputType.FullName, name + "() or " + name + "(optional bool)");
        }
    }
    sealed class CommandOptions { public string Name; public int Level=1; public bool Exit, Help, Attacks;
        public static bool TryParse(string[] args, out CommandOptions options, out string error) {
            // args[0] is the command word, so a bare command shows help.
            options = new CommandOptions(); error = null; if (args == null || args.Length < 2) { options.Help=true; return true; }
            var first=args[1]; options.Exit=string.Equals(first,"exit",StringComparison.OrdinalIgnoreCase); options.Help=string.Equals(first,"help",StringComparison.OrdinalIgnoreCase); options.Attacks=string.Equals(first,"attacks",StringComparison.OrdinalIgnoreCase);
            // The exit, help and attacks subcommands refuse any extra token.
            if (options.Exit||options.Help||options.Attacks) { if (args.Length==2) return true; error="Ta podkomenda nie przyjmuje dodatkowych argumentow."; return false; }
            if (args.Length>3 || string.IsNullOrWhiteSpace(first)) { error="Uzycie: playasmob <prefab> [poziom=1] | exit | attacks"; return false; }
            // NumberStyles.None rejects signs and spaces, so "+2" and "-1" fail, and 0 fails the
            // lower bound. An overflowing number also fails TryParse.
            if (args.Length==3 && (!int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out options.Level) || options.Level<1)) { error="Poziom musi byc dodatnia liczba calkowita: 1 = 0 gwiazdek, 2 = 1 gwiazdka."; return false; }
            // The name is stored as typed. Execute does the case-insensitive lookup.
            options.Name=first; return true;
        } }
    /// <summary>
    /// Reports that the possessed player's body takes no input. Other players keep the normal
    /// method.
    /// </summary>
    [HarmonyPatch(typeof(Player),"TakeInput")] static class BodyInputPatch { static bool Prefix(Player __instance, ref bool __result){ if (PlayAsMobPlugin.Current?.Player != __instance) return true; __result=false; return false; } }
    [HarmonyPatch(typeof(Player),"PlayerAttackInput")] static class BodyAttackInputPatch { static bool Prefix(Player __instance){ return PlayAsMobPlugin.Current?.Player != __instance; } }
    [HarmonyPatch(typeof(Humanoid),"StartAttack")] static class BodyAttackPatch { static bool Prefix(Humanoid __instance, ref bool __result){ if(PlayAsMobPlugin.Current?.Player != __instance) return true; __result=false; return false; } }
    /// <summary>
    /// Skipping UpdateMotion keeps the left-behind body from moving on its own.
    /// </summary>
    [HarmonyPatch(typeof(Character),"UpdateMotion")] static class BodyMotionPatch { static bool Prefix(Character __instance){ return PlayAsMobPlugin.Current?.Player != __instance; } }
    /// <summary>
    /// Forces true only for the possessed creature and leaves every other character to the game.
    /// </summary>
    [HarmonyPatch(typeof(Character),"AlwaysRotateCamera")] static class MobFacingPatch { static bool Prefix(Character __instance, ref bool __result){ if(PlayAsMobPlugin.Current?.Mob != __instance) return true; __result=true; return false; } }
    /// <summary>
    /// Replaces the aim direction of projectiles from the possessed creature with the possession's
    /// own direction, computed from the spawn point.
    /// </summary>
    [HarmonyPatch(typeof(Attack),"GetProjectileSpawnPoint")] static class ProjectileAimPatch { static void Postfix(Humanoid ___m_character, Vector3 spawnPoint, ref Vector3 aimDir){ var current = PlayAsMobPlugin.Current; if (current != null && current.Mob == ___m_character) aimDir=current.AimDirection(spawnPoint); } }
    /// <summary>
    /// Leaves free-fly first, then lets the possession drive the camera instead of the game's
    /// update.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera),"UpdateCamera")] static class CameraPatch { static bool Prefix(GameCamera __instance){ var current = PlayAsMobPlugin.Current; if(current==null || !current.Mob) return true; if(GameCamera.InFreeFly()) __instance.ToggleFreeFly(); current.UpdateCamera(__instance); return false; } }
    /// <summary>
    /// Runs after the game's update so the listener ends up at the creature's eye point.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera),"UpdateListner")] static class ListenerPatch { static void Postfix(AudioListener ___m_listner){ var current=PlayAsMobPlugin.Current; if(current!=null && current.Mob && ___m_listner) ___m_listner.transform.position=current.Mob.GetEyePoint(); } }
    /// <summary>
    /// Lowest priority lets this prefix run after others and overwrite the argument. Even the
    /// camera position passed in Execute is replaced by the creature's position.
    /// </summary>
    [HarmonyPatch(typeof(ZNet),"SetReferencePosition")] static class ReferencePatch { [HarmonyPriority(Priority.Last)] static void Prefix(ref Vector3 __0){ var current=PlayAsMobPlugin.Current; if(current!=null && current.Mob) __0=current.Mob.transform.position; } }
    /// <summary>
    /// At most every 0.1 seconds while connected, it also creates local zones around the anchor.
    /// That method is private, so it is called through a reflected delegate.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem),"Update")] static class BodyTerrainPatch { private static float _next; static void Postfix(ZoneSystem __instance){ var current=PlayAsMobPlugin.Current; if(current==null || Time.time<_next || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return; _next=Time.time+.1f; CreateZones(__instance,current.Anchor); } private static readonly Func<ZoneSystem,Vector3,bool> CreateZones=AccessTools.MethodDelegate<Func<ZoneSystem,Vector3,bool>>(AccessTools.Method(typeof(ZoneSystem),"CreateLocalZones",null), null, true); }
    /// <summary>
    /// Merges objects near the anchor into the near list, drops far entries that are now near, then
    /// appends new far entries. Seen removes duplicates across both lists, and the shared buffers
    /// are cleared even when an exception occurs.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene),"CreateObjects")] static class BodyObjectsPatch { private static readonly List<ZDO> Near=new List<ZDO>(), Far=new List<ZDO>(); private static readonly HashSet<ZDO> Seen=new HashSet<ZDO>(); static void Prefix(List<ZDO> __0,List<ZDO> __1){var current=PlayAsMobPlugin.Current;if(current==null||ZDOMan.instance==null||!ZNet.instance)return;try{ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(current.Anchor),ZNet.instance.GetSyncedSimulationDistance(),Near,Far);Seen.UnionWith(__0);foreach(var z in Near)if(Seen.Add(z))__0.Add(z);__1.RemoveAll(Seen.Contains);Seen.UnionWith(__1);foreach(var z in Far)if(Seen.Add(z))__1.Add(z);}finally{Near.Clear();Far.Clear();Seen.Clear();}}}
    /// <summary>
    /// Ends control silently before the network shuts down.
    /// </summary>
    [HarmonyPatch(typeof(ZNet),"Shutdown")] static class ShutdownPatch { static void Prefix() { PlayAsMobPlugin.End(null); } }
}
