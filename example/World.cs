// Plays the game's part: builds the world as a run has it, loads the plug-in as the loader does, and
// runs frames. tests/ builds its world with this class too.
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class World
{
    public readonly NetworkUser player;
    public readonly NetworkUser friend;
    public readonly CharacterMaster[] monsters;

    public World()
    {
        NetworkServer.active = true;
        new GameObject("Application").AddComponent<RoR2Application>();
        Run.instance = new GameObject("Run").AddComponent<Run>();
        player = Player("Player", new Vector3(0f, 0f, 0f), true);
        friend = Player("Friend", new Vector3(20f, 0f, 0f), false);
        new GameObject("CameraRig").AddComponent<CameraRigController>().viewer = player;
        monsters = new[] { new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 50f), new Vector3(60f, 0f, 80f), new Vector3(0f, 0f, 150f) }
            .Select(position => CharacterMaster.Spawn("BeetleMaster", "Beetle", position, TeamIndex.Monster)).ToArray();
        new GameObject("BepInEx_Manager").AddComponent<Rampage.Rampage>();
        Engine.RunFrame(0f);
    }

    static NetworkUser Player(string name, Vector3 position, bool local)
    {
        var master = CharacterMaster.Spawn(name + "Master", name, position, TeamIndex.Player);
        var user = new GameObject(name + "User").AddComponent<NetworkUser>();
        user.userName = name;
        user.isLocalPlayer = local;
        user.masterController = master.gameObject.AddComponent<PlayerCharacterMasterController>();
        master.GetBodyObject().AddComponent<EquipmentSlot>();
        return user;
    }

    /// <summary>Gives the local player a new body at the start.</summary>
    public void Respawn() => player.master.SpawnBody(player.userName, new Vector3(0f, 0f, 0f)).gameObject.AddComponent<EquipmentSlot>();

    public static void Kill(CharacterBody killer, int count = 1)
    {
        for (int i = 0; i < count; i++) killer.OnKilledOther(new DamageReport());
    }

    /// <summary>Runs frames in real time for at least one frame and the given seconds.</summary>
    public static void Play(double seconds = 0)
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        do
        {
            if (seconds > 0) Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            Engine.RunFrame((float)(now - last));
            last = now;
        } while (last < seconds);
    }

    public static TextMeshProUGUI[] HudTexts() => RoR2Application.instance.mainCanvas.transform.Cast<Transform>()
        .Select(child => child.GetComponent<TextMeshProUGUI>()).Where(text => text).ToArray();

    /// <summary>The texts on the main canvas, without their style tags.</summary>
    public static string[] Hud() => HudTexts().Select(text => Plain(text.text)).ToArray();

    public static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "").Trim();
}
