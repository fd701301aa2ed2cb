// The start: builds the world, loads the plug-in, then plays the commands read from standard input and
// prints what changed for the player after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MiniRpcLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;

var world = new World();
// Masters that exist before any command, the two players and four beetles, count as seen. The ally
// report below therefore lists only masters created later, each once, because HashSet.Add gives
// false for one already in the set.
var seenAllies = new HashSet<CharacterMaster>(CharacterMaster.readOnlyInstancesList);
// These count how many entries of the chat log, the fired-projectile list and
// MiniRpc.SentElsewhere have been printed. Each report prints only the entries past its count,
// then moves the count to the list's end.
int chatSeen = 0, firedSeen = 0, sentSeen = 0;
Console.WriteLine("Monsters at " + string.Join(", ", world.monsters.Select(m => m.GetBodyObject().transform.position)) + "; the player stands at (0, 0, 0).");
Console.WriteLine("Commands: kill [N], friend, monster, wait SECONDS, pause, resume, die, respawn, quit");
for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    double seconds = 0;
    World.Play(); // the game catches up on the time spent waiting for the command
    switch (words[0])
    {
        // A UnityEngine.Object converts to false once destroyed. After die, this guard fails and
        // the next case answers instead of killing with a missing body.
        case "kill" when world.player.master.GetBody():
            World.Kill(world.player.master.GetBody(), words.Length > 1 ? int.Parse(words[1]) : 1);
            break;
        case "kill":
            Console.WriteLine("The player has no body: respawn first.");
            break;
        case "friend": World.Kill(world.friend.master.GetBody()); break;
        case "monster": World.Kill(world.monsters[0].GetBody()); break;
        // Invariant culture makes the decimal point a dot whatever the machine's locale, so wait
        // 1.5 runs frames for at least 1.5 seconds.
        case "wait": seconds = double.Parse(words[1], CultureInfo.InvariantCulture); break;
        // With timeScale 0, frames still run but deltaTime is 0 and game time stops, so anything
        // waiting on game time stays put until resume.
        case "pause": Time.timeScale = 0f; break;
        case "resume": Time.timeScale = 1f; break;
        case "die": UnityEngine.Object.Destroy(world.player.master.GetBodyObject()); break;
        case "respawn": world.Respawn(); break;
        case "quit": return;
        // continue skips the frames and every report below.
        default: Console.WriteLine("Unknown command."); continue;
    }
    World.Play(seconds);

    var hud = World.Hud();
    Console.WriteLine(hud.Length == 0 ? "HUD: none" : "HUD: " + string.Join(" | ", hud.Select(text => text == "" ? "(blank)" : text)));
    foreach (var message in Chat.log.Skip(chatSeen)) Console.WriteLine("chat: " + World.Plain(message));
    chatSeen = Chat.log.Count;
    foreach (var group in ProjectileManager.instance.fired.Skip(firedSeen).GroupBy(p => p.prefab.name))
        Console.WriteLine($"fired {group.Count()} x {group.Key} at " + string.Join(", ", group.Select(p => p.position.ToString()).Distinct()));
    firedSeen = ProjectileManager.instance.fired.Count;
    // The && short-circuits, so only masters with an AIOwnership are added to seenAllies and
    // printed.
    foreach (var ally in CharacterMaster.readOnlyInstancesList.Where(m => m.GetComponent<AIOwnership>() && seenAllies.Add(m)))
        Console.WriteLine($"ally summoned: {ally.name}, team {ally.teamIndex}, items " +
            string.Join(" ", Enum.GetValues<ItemIndex>().Select(i => $"{i} x{ally.inventory.itemStacks[(int)i]}")) +
            $", owner {(ally.GetComponent<AIOwnership>().ownerMaster ? ally.GetComponent<AIOwnership>().ownerMaster.name : "none")}");
    foreach (var (target, argument) in MiniRpc.SentElsewhere.Skip(sentSeen))
        Console.WriteLine($"sent to {target.userName}'s client: {argument}");
    sentSeen = MiniRpc.SentElsewhere.Count;
}
