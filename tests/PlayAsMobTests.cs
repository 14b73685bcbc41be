/*
 * Exercises the PlayAsMob plug-in end to end through its console command: each test builds a fresh
 * world, starts the plug-in through the chainloader, drives it with console lines, held buttons,
 * mouse deltas and frame steps, and then checks game state, console replies, log output and the
 * HUD. The helpers below wrap that driving: Run captures only the reply lines of one command,
 * Possess spawns a mob and steps once so per-frame setup has happened, and Keys and Look feed
 * input for a set number of steps. Test parallelization is off for the assembly because every test
 * touches the same static singletons, such as the local player, the console and the ZNet instance.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayAsMob.Tests;

/// <summary>One stand-in world and one plug-in per test, started as the host starts it and destroyed after it.</summary>
public sealed class PlayAsMobTests : IDisposable
{
    /// <summary>
    /// Manager object returned by the chainloader. Tests that restart the plug-in reassign it, so
    /// Dispose always destroys the current one.
    /// </summary>
    private GameObject _manager;
    /// <summary>
    /// xUnit makes a new instance per test, so every test starts from a newly built world with the
    /// plug-in already loaded.
    /// </summary>
    public PlayAsMobTests() { World.Build(); _manager = Start(); }
    public void Dispose() => Object.Destroy(_manager);

    private static GameObject Start() => Chainloader.Start(typeof(PlayAsMobPlugin).Assembly);
    private static Player Body => Player.m_localPlayer;
    /// <summary>
    /// Counts the console lines before the command and skips them afterwards, so earlier output
    /// never leaks into the returned reply.
    /// </summary>
    private static string Run(string line) { var lines = Console.instance.m_lines; var count = lines.Count; Console.instance.TryRunCommand(line); return string.Join("\n", lines.Skip(count)); }
    /// <summary>
    /// Steps one frame after the command and takes the last registered character as the mob,
    /// because the body is registered first.
    /// </summary>
    private static Character Possess(string args) { Run("playasmob " + args); Frame.Step(); return Character.s_characters.Last(); }
    /// <summary>
    /// Calling Hold with no buttons afterwards releases everything, so input never carries over
    /// into the next helper call.
    /// </summary>
    private static void Keys(int frames, params string[] buttons) { ZInput.Hold(buttons); Frame.Step(frames); ZInput.Hold(); }
    /// <summary>
    /// The delta is set for one step only and cleared before a second step, so each call turns the
    /// view by exactly one delta.
    /// </summary>
    private static void Look(float x, float y) { ZInput.m_mouseDelta = new Vector2(x, y); Frame.Step(); ZInput.m_mouseDelta = default; Frame.Step(); }
    private static string Logged(Action action)
    {
        // Captures standard output, where the plug-in's log lines are written. The finally block
        // restores the real writer even when the action throws.
        var stdout = System.Console.Out; var log = new StringWriter(); System.Console.SetOut(log);
        try { action(); } finally { System.Console.SetOut(stdout); }
        return log.ToString();
    }

    [Fact]
    public void Load_RegistersCommandAppliesPatchesAndLogs()
    {
        // Unloads the plug-in and clears registered commands first, so the patches, command and
        // log line checked below can only come from the new Start.
        Object.Destroy(_manager); Terminal.commands.Clear();
        Assert.False(Harmony.HasAnyPatches(PlayAsMobPlugin.Id));
        Assert.Contains("[Info   :PlayAsMob] PlayAsMob 1.0.4: registered playasmob", Logged(() => _manager = Start()));
        Assert.True(Harmony.HasAnyPatches(PlayAsMobPlugin.Id));
        Assert.True(Terminal.commands.ContainsKey("playasmob"));
    }

    /// <summary>
    /// Every refusal must leave the character list at one entry, the body, so no mob is spawned
    /// when a line is rejected.
    /// </summary>
    [Theory]
    [InlineData("playasmob", "playasmob <prefab> [poziom=1] | exit | attacks\nPrzyklad:")]
    [InlineData("playasmob help", "playasmob <prefab> [poziom=1] | exit | attacks\nPrzyklad:")]
    [InlineData("playasmob exit extra", "Ta podkomenda nie przyjmuje dodatkowych argumentow.")]
    [InlineData("playasmob troll 2 3", "Uzycie: playasmob <prefab> [poziom=1] | exit | attacks")]
    [InlineData("playasmob troll 0", "Poziom musi byc dodatnia liczba calkowita")]
    [InlineData("playasmob troll +2", "Poziom musi byc dodatnia liczba calkowita")]
    [InlineData("playasmob troll x", "Poziom musi byc dodatnia liczba calkowita")]
    public void Help_UsageAndRefusals(string line, string reply)
    {
        Assert.StartsWith(reply, Run(line));
        Assert.Single(Character.s_characters);
    }

    /// <summary>
    /// Subcommands come first in a fixed order, then mob prefab names sorted alphabetically. Player
    /// is not offered, which matches its refusal as an unknown mob.
    /// </summary>
    [Fact]
    public void TabOptions_SubcommandsThenSortedMobPrefabs() =>
        Assert.Equal(new[] { "exit", "attacks", "help", "Bat", "Deer", "Troll" }, Terminal.commands["playasmob"].GetTabOptions());

    /// <summary>
    /// A level 2 troll reports one star, i.e. level minus one. It must appear at the camera with
    /// full health, the body frozen and its controller off, and its AI disabled but alerted and
    /// awake.
    /// </summary>
    [Fact]
    public void Possess_SpawnsLevelledMobAtCameraAndFreezesBody()
    {
        var camera = GameCamera.instance.transform.position;
        Assert.Equal("Sterujesz Troll (poziom 2, gwiazdki 1). Powrot: playasmob exit", Run("playasmob troll 2"));
        var mob = Character.s_characters.Last(); var ai = mob.GetComponent<MonsterAI>();
        Assert.Equal((camera, 2, 1200f, 1200f), (mob.transform.position, mob.GetLevel(), mob.GetHealth(), mob.GetMaxHealth()));
        Assert.Equal(RigidbodyConstraints.FreezeAll, Body.GetComponent<Rigidbody>().constraints);
        Assert.False(Body.GetComponent<PlayerController>().enabled);
        Assert.False(ai.enabled); Assert.False(ai.m_sleeping); Assert.True(ai.IsAlerted());
        Assert.True(mob.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_alert));
        // The server-synced flag is what the map-position test later reads from peers.
        Assert.Equal("1", ZNet.instance.m_serverSyncedPlayerData["com.calrarex.playasmob.possessing"]);
        Assert.Equal(camera, ZNet.instance.GetReferencePosition());
    }

    /// <summary>
    /// Checks each precondition in turn: unknown name, body attached, no network ownership of the
    /// new object, unloaded zone under the camera, disabled plug-in, and no body. A refused or
    /// failed possession must leave no spawned character behind.
    /// </summary>
    [Fact]
    public void Possess_RefusesUnknownBusyUnloadedDisabledFailedAndOutsideWorld()
    {
        Assert.Equal("Nie znaleziono moba: beech. Uzyj Tab, aby wybrac nazwe prefabu.", Run("playasmob beech"));
        Assert.StartsWith("Nie znaleziono moba: Player.", Run("playasmob Player"));
        Body.m_attached = true;
        Assert.StartsWith("Zaczekaj do konca ataku", Run("playasmob troll"));
        Body.m_attached = false;
        // A bare prefab with only Character and BaseAI has no ZNetView, which drives the
        // failed-ownership branch.
        var ghost = new GameObject("Ghost", true); ghost.AddComponent<Character>(); ghost.AddComponent<BaseAI>(); ZNetScene.instance.m_prefabs.Add(ghost);
        Assert.Equal("Nie udalo sie przejac moba: Brak kontroli sieciowej nad nowym mobem.", Run("playasmob ghost"));
        // Moving the camera far from the built area makes the spawn point fall outside any loaded
        // zone.
        GameCamera.instance.transform.position = new Vector3(5000f, 2f, 0f);
        Assert.Equal("Obszar przy kamerze nie jest jeszcze zaladowany.", Run("playasmob troll"));
        _manager.GetComponent<PlayAsMobPlugin>().enabled = false;
        Assert.Equal("Plugin PlayAsMob jest wylaczony.", Run("playasmob troll"));
        _manager.GetComponent<PlayAsMobPlugin>().enabled = true; Object.Destroy(Body.gameObject);
        Assert.Equal("Najpierw wejdz do swiata.", Run("playasmob troll"));
        Assert.Empty(Character.s_characters);
    }

    /// <summary>
    /// Slots are filled one frame after possession, so the attacks query fails right after the
    /// command and succeeds after a step. A mob with no attack items shows the no-attack text in
    /// all three slots.
    /// </summary>
    [Fact]
    public void Attacks_RankedIntoThreeSlotsAFrameAfterPossession()
    {
        Assert.StartsWith("Brak aktywnego moba", Run("playasmob attacks"));
        Run("playasmob troll");
        Assert.StartsWith("Brak aktywnego moba", Run("playasmob attacks"));
        Frame.Step();
        Assert.Equal("Atak: troll_punch\nSilny atak: troll_groundslam\nBlok: troll_throw", Run("playasmob attacks"));
        Possess("Deer");
        Assert.Equal("Atak: brak ataku\nSilny atak: brak ataku\nBlok: brak ataku", Run("playasmob attacks"));
    }

    /// <summary>
    /// After a 90 degree yaw, Forward maps to +x and Right to -z, so the diagonal gives x equal to
    /// -z. The length must still equal run speed, not the diagonal sum, and the test expects 49 of
    /// the 50 held steps' worth of travel.
    /// </summary>
    [Fact]
    public void Control_MovesAlongCameraYawClampedAtRunSpeed()
    {
        var mob = Possess("troll"); var anchor = Body.transform.position;
        Look(90f, 0f);
        var start = mob.transform.position;
        Keys(50, "Forward", "Right", "Run");
        var moved = mob.transform.position - start; moved.y = 0f;
        Assert.Equal(49 * 0.02f * mob.m_runSpeed, moved.magnitude, 3);
        Assert.Equal(moved.x, -moved.z, 3);
        Assert.Equal(anchor, Body.transform.position);
        // Opening the console while Forward is held must stop the mob. The position is sampled one
        // step after opening, then compared ten steps later.
        ZInput.Hold("Forward"); Frame.Step(3); Console.m_visible = true; Frame.Step();
        start = mob.transform.position; Frame.Step(10);
        Assert.Equal((start.x, start.z), (mob.transform.position.x, mob.transform.position.z));
    }

    /// <summary>
    /// The forty idle steps let the spawned mob settle before input. Jump lifts a walker once,
    /// while a flier climbs on Jump and sinks on Crouch by more than half a unit.
    /// </summary>
    [Fact]
    public void Control_JumpLiftsWalkerAndFlierClimbsAndSinks()
    {
        var troll = Possess("troll"); Frame.Step(40);
        Keys(5, "Jump");
        Assert.True(troll.transform.position.y > 0.1f);
        var bat = Possess("bat"); Frame.Step(40);
        Keys(10, "Jump");
        var high = bat.transform.position.y;
        Assert.True(bat.IsFlying() && high > 0.5f);
        Keys(10, "Crouch");
        Assert.True(bat.transform.position.y < high - 0.5f);
    }

    /// <summary>
    /// With all three buttons pressed together, the block slot's item wins. A held Attack does not
    /// refire until the weapon's interval has passed, which is why 40 steps leave the attack time
    /// unchanged and 20 more advance it.
    /// </summary>
    [Fact]
    public void Control_ButtonsFireSlotsBlockFirstWithIntervalDelayAndLoopStop()
    {
        var troll = (Humanoid)Possess("troll"); var items = troll.GetInventory().GetAllItems().ToDictionary(i => i.m_dropPrefab.name);
        Keys(2, "Attack", "SecondaryAttack", "Block");
        Assert.Same(items["troll_throw"], troll.GetCurrentWeapon()); Assert.True(troll.InAttack());
        Frame.Step(30);
        Keys(2, "Attack");
        var punched = items["troll_punch"].m_lastAttackTime;
        Assert.Same(items["troll_punch"], troll.GetCurrentWeapon());
        Keys(40, "Attack");
        Assert.Equal(punched, items["troll_punch"].m_lastAttackTime);
        Keys(20, "Attack");
        Assert.True(items["troll_punch"].m_lastAttackTime > punched);
        // Marking the slam as looping checks that releasing the button stops a looping attack
        // within a few steps.
        Frame.Step(30); items["troll_groundslam"].m_shared.m_attack.m_loopingAttack = true;
        Keys(2, "SecondaryAttack");
        Assert.Same(items["troll_groundslam"], troll.GetCurrentWeapon());
        Frame.Step(3);
        Assert.False(troll.InAttack());
        // A new possession must not start an attack from Attack held during its first five steps.
        Run("playasmob exit"); troll = (Humanoid)Possess("troll");
        Keys(5, "Attack");
        Assert.False(troll.InAttack());
    }

    /// <summary>
    /// Each tick moves the body back to where it was at possession and raises the mob's health.
    /// </summary>
    [Fact]
    public void Tick_PinsBodyAndRegeneratesMob()
    {
        var mob = Possess("troll"); var anchor = Body.transform.position;
        Body.transform.position = new Vector3(3f, 0f, 3f); mob.SetHealth(100f);
        Frame.Step();
        Assert.Equal(anchor, Body.transform.position);
        Assert.True(mob.GetHealth() > 100f);
    }

    /// <summary>
    /// Each cause must end the session on its own during one step, with its message as the last
    /// console line, so a later exit finds nothing to end.
    /// </summary>
    [Theory]
    [InlineData("mob", "Mob zginal. Wracasz do swojej postaci.")]
    [InlineData("player", "Powrot: postac gracza zginela lub rozpoczela teleportacje.")]
    [InlineData("owner", "Powrot: utracono sieciowa kontrole nad mobem.")]
    [InlineData("body", "Zakonczono sesje sterowania.")]
    public void AutoEnd_EndsWithItsMessage(string cause, string message)
    {
        var mob = Possess("troll");
        if (cause == "mob") mob.SetHealth(0f);
        else if (cause == "player") Body.SetHealth(0f);
        else if (cause == "owner") mob.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        else Object.Destroy(Body.gameObject);
        Frame.Step();
        Assert.Equal(message, Console.instance.m_lines.Last());
        Assert.Equal("Nie sterujesz mobem.", Run("playasmob exit"));
    }

    /// <summary>
    /// Possessing a second mob hands the first back to its AI, un-alerted, without showing a
    /// message. Exit then logs and shows the message, unfreezes the body, re-enables its
    /// controller, clears the mob's alert, points the reference position back at the body, sets
    /// input delay and removes the synced flag.
    /// </summary>
    [Fact]
    public void Exit_RestoresBodyMobAndReference()
    {
        var troll = Possess("troll"); var trollAi = troll.GetComponent<MonsterAI>();
        var deer = Possess("deer");
        Assert.True(trollAi.enabled); Assert.False(trollAi.IsAlerted()); Assert.Null(Body.m_lastMessage);
        const string message = "Wracasz do swojej postaci. Mob jest teraz sterowany przez AI.";
        Assert.Contains("[Info   :PlayAsMob] " + message, Logged(() => Assert.Equal(message, Run("playasmob exit"))));
        Assert.Equal(message, Body.m_lastMessage);
        Assert.Equal(RigidbodyConstraints.None, Body.GetComponent<Rigidbody>().constraints);
        Assert.True(Body.GetComponent<PlayerController>().enabled); Assert.True(deer.GetComponent<BaseAI>().enabled);
        Assert.False(deer.GetComponent<BaseAI>().IsAlerted()); Assert.False(deer.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_alert));
        Assert.Equal(Body.transform.position, ZNet.instance.GetReferencePosition());
        Assert.True(PlayerController.HasInputDelay);
        Assert.Empty(ZNet.instance.m_serverSyncedPlayerData);
        Assert.Equal("Nie sterujesz mobem.", Run("playasmob exit"));
    }

    [Fact]
    public void Hud_BottomCentreBoxHiddenWhileConsoleOpen()
    {
        Possess("troll 2");
        Assert.Equal("Troll  |  poziom 2  |  HP 1200/1200\nAtak: troll_punch\nSilny atak: troll_groundslam\nBlok: troll_throw\nPowrot: playasmob exit", GUI.boxText);
        Assert.Equal(new Rect(650f, 950f, 620f, 95f), GUI.boxRect);
        Console.m_visible = true; Frame.Step();
        Assert.Null(GUI.boxText);
    }

    /// <summary>
    /// The config file is written before Start and deleted in the finally block, so later tests
    /// keep the default HUD setting.
    /// </summary>
    [Fact]
    public void Hud_HiddenWhenConfigTurnsItOff()
    {
        Object.Destroy(_manager);
        Directory.CreateDirectory("BepInEx/config"); File.WriteAllText("BepInEx/config/com.calrarex.playasmob.cfg", "[General]\nShowMobHud = false\n");
        try { _manager = Start(); } finally { File.Delete("BepInEx/config/com.calrarex.playasmob.cfg"); }
        Possess("troll");
        Assert.Null(GUI.boxText);
    }

    /// <summary>
    /// Possession turns free-fly off. The camera orbits 7 units behind a pivot one unit above the
    /// mob's centre and is pulled in to 3.1 units when a collider sits at 4 units, while the audio
    /// listener stays at the mob's eye.
    /// </summary>
    [Fact]
    public void Camera_OrbitsBehindMobPulledInByObstacleWithListenerAtEye()
    {
        GameCamera.instance.ToggleFreeFly();
        var mob = Possess("troll"); Frame.Step(40);
        Assert.False(GameCamera.InFreeFly());
        var pivot = mob.GetCenterPoint() + Vector3.up;
        Assert.Equal(0f, Vector3.Distance(pivot + Vector3.back * 7f, GameCamera.instance.transform.position), 3);
        Assert.Equal(mob.GetEyePoint(), GameCamera.instance.m_listner.transform.position);
        new GameObject("Wall").AddComponent<SphereCollider>().transform.position = pivot + Vector3.back * 4f;
        Frame.Step();
        Assert.Equal(0f, Vector3.Distance(pivot + Vector3.back * 3.1f, GameCamera.instance.transform.position), 3);
    }

    /// <summary>
    /// The mob's yaw follows the view. A projectile fired from the block slot must pass within half
    /// a unit of a point 15 units along the view: toTarget minus its projection on the fired
    /// direction is the miss distance.
    /// </summary>
    [Fact]
    public void FacingAndAim_FollowTheView()
    {
        var troll = (Humanoid)Possess("troll"); Frame.Step(40);
        Look(90f, -10f);
        Assert.Equal(90f, troll.transform.rotation.eulerAngles.y, 3);
        var view = GameCamera.instance.transform;
        var target = new GameObject("Target").AddComponent<SphereCollider>().transform; target.position = view.position + view.rotation * Vector3.forward * 15f;
        Keys(2, "Block");
        var toTarget = target.position - troll.GetEyePoint(); var fired = troll.m_lastProjectileDir;
        Assert.True((toTarget - fired * Vector3.Dot(toTarget, fired)).magnitude < 0.5f);
    }

    /// <summary>
    /// While possessing, held buttons must neither move the body nor start a body attack.
    /// </summary>
    [Fact]
    public void Body_TakesNoInputStartsNoAttackAndStays()
    {
        Possess("troll"); var anchor = Body.transform.position;
        Keys(10, "Attack", "Forward");
        Assert.False(Body.InAttack());
        Assert.Equal(anchor, Body.transform.position);
    }

    /// <summary>
    /// With the mob 1000 units away, the body's zone is removed every step and must be recreated in
    /// 3 or 4 of 20 steps, so it is rebuilt at intervals rather than every frame. The body's ZDO
    /// stays in the near list, and no ZDO may appear twice across the near and far lists.
    /// </summary>
    [Fact]
    public void World_FollowsMobAndKeepsBodySurroundingsLoaded()
    {
        var mob = Possess("troll"); var anchor = Body.transform.position; var zone = ZoneSystem.GetZone(anchor);
        mob.transform.position = new Vector3(1000f, 0f, 0f); Frame.Step();
        var created = 0;
        for (var i = 0; i < 20; i++) { ZoneSystem.instance.m_zones.Remove(zone); Frame.Step(); if (ZoneSystem.instance.m_zones.Contains(zone)) created++; }
        Assert.InRange(created, 3, 4);
        Assert.Equal(mob.transform.position, ZNet.instance.GetReferencePosition());
        var near = ZNetScene.instance.m_nearObjects; var far = ZNetScene.instance.m_farObjects;
        Assert.Contains(Body.GetComponent<ZNetView>().GetZDO(), near);
        Assert.Equal(near.Count + far.Count, near.Concat(far).Distinct().Count());
        Assert.StartsWith("Atak:", Run("playasmob attacks"));
    }

    /// <summary>
    /// On the server, a peer that is possessing and has a public reference position is listed at
    /// its character ZDO, (1,0,0). Peer 2, not possessing, keeps its reference position (0,0,2),
    /// and peer 3, possessing but private, keeps (0,0,3).
    /// </summary>
    [Fact]
    public void MapPosition_ServerShowsBodiesOfPossessingPlayers()
    {
        Possess("troll");
        ZNetPeer Peer(int i, bool possessing, bool isPublic)
        {
            var peer = new ZNetPeer { m_characterID = ZDOMan.instance.CreateNewZDO(new Vector3(i, 0f, 0f)).m_uid, m_refPos = new Vector3(0f, 0f, i), m_publicRefPos = isPublic, m_ready = true };
            if (possessing) peer.m_serverSyncedPlayerData["com.calrarex.playasmob.possessing"] = "1";
            ZNet.instance.m_peers.Add(peer); return peer;
        }
        Peer(1, true, true); Peer(2, false, true); Peer(3, true, false);
        Frame.Step();
        Assert.Equal(new[] { Body.transform.position, new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 2f), new Vector3(0f, 0f, 3f) }, ZNet.instance.GetPlayerList().Select(p => p.m_position));
    }

    /// <summary>
    /// Network shutdown, disabling the plug-in and destroying its manager each end an active
    /// possession. Destroying the manager also removes the patches and gives the body back its
    /// controller.
    /// </summary>
    [Fact]
    public void Shutdown_DisableAndDestroyEndPossession()
    {
        Possess("troll"); ZNet.instance.Shutdown();
        Assert.Equal("Nie sterujesz mobem.", Run("playasmob exit"));
        var plugin = _manager.GetComponent<PlayAsMobPlugin>();
        Possess("troll"); plugin.enabled = false;
        Assert.Equal("Nie sterujesz mobem.", Run("playasmob exit"));
        plugin.enabled = true; Possess("troll"); Object.Destroy(_manager);
        Assert.Equal("Nie sterujesz mobem.", Run("playasmob exit"));
        Assert.True(Body.GetComponent<PlayerController>().enabled);
        Assert.False(Harmony.HasAnyPatches(PlayAsMobPlugin.Id));
    }
}
