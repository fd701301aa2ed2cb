/*
 * Tests for the Rampage plug-in that drive one shared simulated game: they register kills, advance
 * frames and then read the HUD texts, the chat log, the fired projectiles and the newly summoned
 * masters. The static constructor writes the config before building the World, so the plug-in
 * starts up once with a 2-second timer. Most world-level tests call EndStreak first, because the
 * counter and its timer carry over from the previous test. PlayUntil waits in wall-clock time,
 * while PlayGameSeconds steps fixed game time. The last tests build a RampageTracker directly and
 * check its arithmetic without the world.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using MiniRpcLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and subscribes its hooks in Awake, so it is loaded once, as the game
// does, with a Timer of 2 seconds; each test starts once the previous streak has ended.
public class RampageTests
{
    /// <summary>
    /// Built once by the static constructor and shared by every test, so any body, time scale, run
    /// or camera rig a test removes must be restored before it returns.
    /// </summary>
    static readonly World world;

    static RampageTests()
    {
        // The config has to exist before the World is created, or the plug-in would start without
        // the 2-second Timer that every timing assertion relies on.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.zalviLix.Rampage.cfg", "[Rampage]\n# Seconds\nTimer = 2\n");
        world = new World();
    }

    /// <summary>
    /// This is looked up on each access, so after Respawn it returns the new body and not a
    /// destroyed one.
    /// </summary>
    static CharacterBody Player => world.player.master.GetBody();

    // A frame first, as the start runs one before each command, takes the tick that is due.
    static void Kill(int count = 1, CharacterBody killer = null)
    {
        World.Play();
        World.Kill(killer ?? Player, count);
        // The trailing frame lets the HUD take in the new count before the caller asserts on it.
        World.Play();
    }

    /// <summary>
    /// This polls in 0.02-second frames against a wall-clock limit and checks the condition once
    /// more at the end, so a condition met on the last frame still passes. The default of 3.5
    /// seconds is longer than the 2-second timer.
    /// </summary>
    static bool PlayUntil(Func<bool> done, double seconds = 3.5)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds) World.Play(0.02);
        return done();
    }

    /// <summary>
    /// The check passes either when no texts are shown or when the counter reads 0. It fails the
    /// test if the streak hasn't ended within PlayUntil's limit.
    /// </summary>
    static void EndStreak() => Assert.True(PlayUntil(() => World.Hud().Length == 0 || World.Hud()[0] == "RAMPAGE : 0"));

    static void PlayGameSeconds(float seconds)
    {
        // This counts game time in 0.1-second frames, unlike PlayUntil, so 4 seconds gives about
        // 40 frames whatever the wall clock does.
        for (float t = 0f; t < seconds; t += 0.1f) Engine.RunFrame(0.1f);
    }

    static CharacterMaster[] SummonedBy(Action summon)
    {
        // The list is copied before the summon so that Except leaves only the new masters. The
        // AIOwnership filter keeps only masters that have an owner component.
        var before = CharacterMaster.readOnlyInstancesList.ToList();
        summon();
        return CharacterMaster.readOnlyInstancesList.Except(before).Where(m => m.GetComponent<AIOwnership>()).ToArray();
    }

    [Fact]
    public void AwakeReadsTheTimerPreparesTheProjectilesAndInstallsTheIlHooks()
    {
        Assert.Equal(2, Rampage.Rampage.resetTimerConfig.Value);
        Assert.Equal(100f, Rampage.Rampage.LightningProj.GetComponent<ProjectileSimple>().velocity);
        Assert.False(Rampage.Rampage.FireProj.GetComponent<Rigidbody>().useGravity);
        Assert.NotNull(Rampage.Rampage.SendDataToServer);
        foreach (var hook in new[] { "RecalculateStats", "HandleConstructTurret" })
            Assert.NotNull(typeof(IL.RoR2.CharacterBody).GetField(hook, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void TheGamesConsoleRedirectIsSkipped()
    {
        // Console.Out is swapped to capture anything the redirector writes, and finally restores
        // it even if Redirect throws.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            RoR2Application.UnitySystemConsoleRedirector.Redirect();
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("", output.ToString());
    }

    [Fact]
    public void EachLocalKillAddsOneAndRestartsTheTimer()
    {
        EndStreak();
        Kill(3);
        // Three kills give 3 on the counter, and the timer shows the configured 2.
        Assert.Equal(new[] { "RAMPAGE : 3", "timer : 2" }, World.Hud());
        // Once the timer has dropped to 1, a single kill raises the count to 4 and puts the timer
        // back to 2.
        Assert.True(PlayUntil(() => World.Hud()[1] == "timer : 1"));
        Kill();
        Assert.Equal(new[] { "RAMPAGE : 4", "timer : 2" }, World.Hud());
    }

    [Fact]
    public void AnotherPlayersKillGoesToTheirClientATurretsToItsOwnerAndAMonstersToNobody()
    {
        EndStreak();
        // This baseline is used later to show that a monster's kill sends nothing.
        int sent = MiniRpc.SentElsewhere.Count;
        Kill(killer: world.friend.master.GetBody());
        // A friend's kill is not counted here; instead it is sent to that friend's client as
        // (friend, 1).
        Assert.Equal((world.friend, (object)1), MiniRpc.SentElsewhere.Last());

        var turret = CharacterMaster.Spawn("EngiTurretMaster", "Engineer Turret", new Vector3(5f, 0f, 0f), TeamIndex.Player);
        var ownership = turret.gameObject.AddComponent<AIOwnership>();
        ownership.ownerMaster = world.friend.master;
        Kill(killer: turret.GetBody());
        Assert.Equal((world.friend, (object)1), MiniRpc.SentElsewhere.Last());
        // With the local player as owner, the turret's kill counts here. The counter reads 1
        // because the earlier sends added nothing locally.
        ownership.ownerMaster = world.player.master;
        Kill(killer: turret.GetBody());
        Assert.Equal("RAMPAGE : 1", World.Hud()[0]);

        Kill(killer: world.monsters[0].GetBody());
        Assert.Equal("RAMPAGE : 1", World.Hud()[0]);
        // Only two sends happened: the friend's kill and the turret's kill while the friend owned
        // it.
        Assert.Equal(sent + 2, MiniRpc.SentElsewhere.Count);

        // The local player is dead, then no body of theirs has been found yet: the credit still goes.
        UnityEngine.Object.Destroy(world.player.master.GetBodyObject());
        ownership.ownerMaster = world.friend.master;
        Kill(killer: world.friend.master.GetBody());
        Kill(killer: turret.GetBody());
        // Clearing currBody stands for the case where no local body has been found yet.
        Rampage.Rampage.currBody = null;
        Kill(killer: world.friend.master.GetBody());
        Assert.Equal(Enumerable.Repeat((world.friend, (object)1), 3), MiniRpc.SentElsewhere.Skip(sent + 2));
        world.Respawn();
    }

    [Fact]
    public void TheStreakEndsWhenTheTimerRunsOutButNotWhilePausedOrWithoutARun()
    {
        EndStreak();
        Kill();
        var run = Run.instance;
        try
        {
            // With no run, a kill adds nothing and 2.5 seconds does not end the streak.
            Run.instance = null;
            Kill();
            World.Play(2.5);
            Assert.Equal("RAMPAGE : 1", World.Hud()[0]);
            Run.instance = run;
            // A time scale of 0 pauses the game, and the timer must not run out during those 2.5
            // seconds either.
            Time.timeScale = 0f;
            World.Play(2.5);
        }
        finally
        {
            // These are restored in finally so that later tests aren't left without a run or
            // paused.
            Run.instance = run;
            Time.timeScale = 1f;
        }
        World.Play();
        Assert.Equal(new[] { "RAMPAGE : 1", "timer : 1" }, World.Hud());
        // Once the game runs again, the remaining second expires and the counter goes back to 0.
        Assert.True(PlayUntil(() => World.Hud()[0] == "RAMPAGE : 0", 2.5));
    }

    [Fact]
    public void EnteringATierAnnouncesItOnceAStreakWithTheNameAndCount()
    {
        EndStreak();
        int seen = Chat.log.Count;
        // Fourteen kills give no announcement. The 15th gives exactly one, naming the player and
        // the count.
        Kill(14);
        Assert.Equal(seen, Chat.log.Count);
        Kill();
        var announcement = Assert.Single(Chat.log.Skip(seen));
        Assert.Contains("Player", announcement);
        Assert.Contains(" 15 ", announcement);
        // Kills 16 to 29 add nothing new, and kill 30 announces the next tier.
        Kill(14);
        Assert.Equal(seen + 1, Chat.log.Count);
        Kill();
        Assert.Contains(" 30 ", Chat.log.Last());

        // After a new streak, reaching 15 again announces again, which makes three announcements
        // in all.
        EndStreak();
        Kill(15);
        Assert.Equal(seen + 3, Chat.log.Count);
    }

    [Fact]
    public void TiersFireNovasBombMonstersWithin100MetresAndSummonAllies()
    {
        EndStreak();
        var fired = ProjectileManager.instance.fired;
        int seen = fired.Count;
        // The first tier fires 32 fire projectiles owned by the player's body over 4 seconds of
        // game time.
        Kill(15);
        PlayGameSeconds(4f);
        Assert.Equal(32, fired.Skip(seen).Count(p => p.prefab == Rampage.Rampage.FireProj && p.owner == Player.gameObject));

        seen = fired.Count;
        Kill(15);
        // Distance is measured from the world origin. At 30 kills, each of the three monsters
        // within 100 metres gets a StickyBomb at its position, in the same order.
        var withinReach = world.monsters.Select(m => m.GetBodyObject().transform.position).Where(p => p.magnitude <= 100f);
        Assert.Equal(3, withinReach.Count());
        Assert.Equal(withinReach, fired.Skip(seen).Where(p => p.prefab.name == "StickyBomb").Select(p => p.position));

        // At 45 kills, one allied beetle guard appears with item stacks of 30 and 10, owned by the
        // player and led by the player's body.
        var beetle = Assert.Single(SummonedBy(() => Kill(15)));
        Assert.Equal(("BeetleGuardAllyMaster", TeamIndex.Player), (beetle.name, beetle.teamIndex));
        Assert.Equal(new[] { 30, 10 }, beetle.inventory.itemStacks);
        Assert.Equal(world.player.master, beetle.GetComponent<AIOwnership>().ownerMaster);
        Assert.Equal(Player.gameObject, beetle.GetComponent<BaseAI>().leader.gameObject);

        // Twenty-five more kills, 70 in all, add six DroneBackupMaster allies; only those are
        // counted.
        var drones = SummonedBy(() => Kill(25));
        Assert.Equal(6, drones.Count(d => d.name == "DroneBackupMaster"));
    }

    [Fact]
    public void TheHudShowsCounterAndTimerBlanksWhilePausedAndFollowsTheBody()
    {
        EndStreak();
        Kill();
        var texts = World.HudTexts();
        Assert.Equal(new[] { (288f, 842.4f, 24f), (326.4f, 810f, 12f) },
            texts.Select(t => (t.transform.position.x, t.transform.position.y, t.fontSize)));
        // Both texts are 200 by 200.
        Assert.All(texts, t => Assert.Equal((200f, 200f), (t.GetComponent<RectTransform>().sizeDelta.x, t.GetComponent<RectTransform>().sizeDelta.y)));

        // A single paused frame blanks both texts.
        Time.timeScale = 0f;
        World.Play();
        Time.timeScale = 1f;
        Assert.Equal(new[] { "", "" }, World.Hud());

        // Without a body the texts go away. After Respawn they stay hidden until the next kill,
        // which shows 2, so the streak survived the death.
        UnityEngine.Object.Destroy(world.player.master.GetBodyObject());
        World.Play();
        Assert.Empty(World.Hud());
        world.Respawn();
        World.Play();
        Assert.Empty(World.Hud());
        Kill();
        Assert.Equal("RAMPAGE : 2", World.Hud()[0]);

        // No camera rig, as in a scene change: the texts go, a credit still counts and the streak still ends.
        // Then a rig with no viewer yet: a kill still counts.
        UnityEngine.Object.Destroy(CameraRigController.readOnlyInstancesList.Single().gameObject);
        try
        {
            World.Play();
            Assert.Empty(World.Hud());
            // A credit sent to this client counts even though no rig exists: 2 plus 1 gives 3.
            Rampage.Rampage.SendDataToClient.Invoke(1, world.player);
            World.Play();
            Assert.Equal("RAMPAGE : 3", World.Hud()[0]);
            // Three seconds outlast the 2-second timer, so the streak ends before the rig without
            // a viewer is added.
            World.Play(3);
            new GameObject("CameraRig").AddComponent<CameraRigController>();
            Kill();
        }
        finally
        {
            (CameraRigController.readOnlyInstancesList.FirstOrDefault() ?? new GameObject("CameraRig").AddComponent<CameraRigController>()).viewer = world.player;
        }
        World.Play();
        // Reading 1 shows that the streak ended and that the kill made under the viewerless rig
        // counted.
        Assert.Equal("RAMPAGE : 1", World.Hud()[0]);
    }

    [Fact]
    public void TheBonusRisesInStepsOf20Kills()
    {
        var tracker = new Rampage.RampageTracker { rampageCounter = 18 };
        // Going from 18 to 19 gives no bonus. Going to 20 adds 0.2 damage and 0.1 move speed, and
        // going to 40 doubles both.
        tracker.PlusOne();
        Assert.Equal((0f, 0f), (tracker.incDamage, tracker.incMoveSpeed));
        tracker.PlusOne();
        Assert.Equal((0.2f, 0.1f), (tracker.incDamage, tracker.incMoveSpeed));
        tracker.rampageCounter = 39;
        tracker.PlusOne();
        Assert.Equal((0.4f, 0.2f), (tracker.incDamage, tracker.incMoveSpeed));
    }

    [Fact]
    public void TheStreakResetsOnlyOnTheTickThatReachesZero()
    {
        var tracker = new Rampage.RampageTracker { rampageCounter = 5, rampageTimer = 2f, oldRtimer = 2f, oldTier = 1 };
        void Tick()
        {
            // Zeroing oldTime before each call makes every UpdateTimer call count as a tick.
            tracker.oldTime = 0;
            tracker.UpdateTimer();
        }
        Tick();
        // At 2 → 1 the count and tier are kept. At 1 → 0 both reset. Once the timer is already at
        // 0, a count of 3 is left alone.
        Assert.Equal((1f, 5, 1), (tracker.rampageTimer, tracker.rampageCounter, tracker.oldTier));
        Tick();
        Assert.Equal((0f, 0, 0), (tracker.rampageTimer, tracker.rampageCounter, tracker.oldTier));
        tracker.rampageCounter = 3;
        Tick();
        Assert.Equal(3, tracker.rampageCounter);
    }

    [Fact]
    public void ServerCallsSummonOneOrTwoBeetleGuardsOrElevenDrones()
    {
        // Calling the server with 45 summons one beetle guard, 220 summons two, and 135 summons
        // eleven drones; the second argument is null each time.
        Assert.Single(SummonedBy(() => Rampage.Rampage.SendDataToServer.Invoke(45, null)));
        Assert.Equal(2, SummonedBy(() => Rampage.Rampage.SendDataToServer.Invoke(220, null)).Length);
        Assert.Equal(11, SummonedBy(() => Rampage.Rampage.SendDataToServer.Invoke(135, null)).Length);
    }
}
