// The host's part: builds the stand-in world, lets the stand-in loader start the plug-in, then reads lines
// and steps frames, printing what changed. A line is a console command, a command ending in a Tab (its
// tab options), "keys <Button...> <frames>", or one of the host's switches below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

// Each input line is sent to a Tab-options query, a host switch or the game console, and then one
// frame is stepped. After that, new console lines are echoed, and a snapshot of the message, HUD
// text, camera and every character is compared with the previous snapshot so only changed entries
// print.
World.Build();
Chainloader.Start(typeof(PlayAsMob.PlayAsMobPlugin).Assembly);
// Picks the last listed character whose name begins with the given prefix, ignoring case; Last
// throws when none matches.
Character Find(string name) => Character.s_characters.Last(c => c.name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
// For "keys Jump 3" the buttons stay held for two frames and are released, then the loop steps one
// more frame.
var host = new Dictionary<string, Action<string[]>>
{
    ["keys"] = a => { ZInput.Hold(a[1..^1]); Frame.Step(int.Parse(a[^1]) - 1); ZInput.Hold(); },
    ["console"] = a => Console.m_visible = a[1] == "on",
    ["menu"] = a => Menu.m_visible = a[1] == "on",
    ["teleport"] = a => Player.m_localPlayer.m_teleporting = a[1] == "on",
    ["hp"] = a => Find(a[1]).SetHealth(Number(a[2])),
    ["handover"] = a => Find(a[1]).GetComponent<ZNetView>().GetZDO().SetOwner(2),
    ["camera"] = a => { if (!GameCamera.InFreeFly()) GameCamera.instance.ToggleFreeFly(); GameCamera.instance.transform.position = new Vector3(Number(a[1]), Number(a[2]), Number(a[3])); },
    ["leave"] = a => Object.Destroy(Player.m_localPlayer.gameObject),
};
var shown = new Dictionary<string, string>(); var printed = 0;
for (string line; (line = System.Console.ReadLine()) != null;)
{
    var words = line.Trim().Split(' ');
    if (line.EndsWith('\t')) System.Console.WriteLine("Tab: " + string.Join(" ", Terminal.commands[words[0]].GetTabOptions()));
    else if (host.TryGetValue(words[0], out var act)) act(words);
    else Console.instance.TryRunCommand(line);
    Frame.Step();
    // Only lines past the count echoed last time are printed, and embedded newlines keep the "> "
    // prefix on each line.
    foreach (var text in Console.instance.m_lines.Skip(printed)) System.Console.WriteLine("> " + text.Replace("\n", "\n> "));
    printed = Console.instance.m_lines.Count;
    var state = new Dictionary<string, string> { ["message"] = Player.m_localPlayer ? Player.m_localPlayer.m_lastMessage : null, ["HUD"] = GUI.boxText?.Replace("\n", " | "), ["camera"] = GameCamera.instance.transform.position.ToString() };
    // The ZDO id in the key keeps same-named characters apart.
    foreach (var c in Character.s_characters) state[c.name + " #" + c.GetComponent<ZNetView>().GetZDO().m_uid.ID] = $"at {c.transform.position}, HP {c.GetHealth():0.#}/{c.GetMaxHealth():0}";
    // Uniting both key sets lets a character that vanished print as "-", while unchanged entries
    // stay silent.
    foreach (var key in state.Keys.Union(shown.Keys)) if (state.GetValueOrDefault(key) != shown.GetValueOrDefault(key)) System.Console.WriteLine($"  {key}: {state.GetValueOrDefault(key) ?? "-"}");
    shown = state;
}
