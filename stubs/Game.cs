// Stand-in for the game the plug-in patches, plain: every type and member the plug-in names, each
// doing its vanilla thing in a line or two, with the parameter names the patches bind to. Where the
// game's behaviour rests on a value the plug-in rewrites natively (lobby size, server-full check,
// shop timer, zone radius clamp) it reads that value from its compiled code (GameCode). The static
// class Game holds the scenes and the player's actions that the host program (example/) drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Cinemachine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using MultiplayerPlayerData = Il2CppSystem.Collections.Generic.List<MainMenuPlayerData>;

public static class Singleton<T> where T : Object
{
    public static T Instance => Object.FindObjectOfType<T>();
}

public static class SingletonPersistent<T> where T : Object
{
    public static T Instance => Object.FindObjectOfType<T>();
}

// ---- lobby and connection -------------------------------------------------------------------

public class MainMenuPlayerData
{
    public ulong clientId;
    public string playerName;
}

public class SessionManager : MonoBehaviour
{
    public readonly MultiplayerPlayerData playerData = new();

    private void Awake() => playerData.Add(new MainMenuPlayerData { clientId = 0, playerName = "You" });

    public int GetNumberOfPlayers() => playerData.Count;

    public void AddPlayerData(MainMenuPlayerData data)
    {
        playerData.Add(data);
        Object.FindObjectOfType<PlayerSeatUpdater>()?.UpdateSeats(playerData);
    }

    public void RemovePlayerData(ulong clientId)
    {
        playerData.RemoveAll(p => p.clientId == clientId && clientId != 0);
        Object.FindObjectOfType<PlayerSeatUpdater>()?.UpdateSeats(playerData);
    }

    public void StopSession()
    {
        playerData.RemoveAll(p => p.clientId != 0);
        Object.FindObjectOfType<PlayerSeatUpdater>()?.UpdateSeats(playerData);
    }
}

/// <summary>Seats the lobby's wizards: player i on seat i; players past the last seat stay standing.</summary>
public class PlayerSeatUpdater : MonoBehaviour
{
    public Il2CppReferenceArray<Transform> seats;
    public readonly List<string> seated = new();

    public void Awake()
    {
        foreach (var seat in seats) seat.gameObject.SetActive(true);
    }

    public void UpdateSeats(MultiplayerPlayerData playerData)
    {
        seated.Clear();
        for (int i = 0; i < playerData.Count && i < seats.Length; i++) seated.Add(playerData[i].playerName);
    }

    public void RefreshSeats() => UpdateSeats(SingletonPersistent<SessionManager>.Instance.playerData);
}

/// <summary>One virtual camera per seat, framing that seat.</summary>
public class MainMenuCameraController : MonoBehaviour
{
    public Il2CppReferenceArray<CinemachineVirtualCamera> seatCameras;

    public void Awake()
    {
        for (int i = 0; i < seatCameras.Length; i++) seatCameras[i].enabled = i == 0;
    }
}

public class InviteFriendsButton : MonoBehaviour
{
    public void OnEnable() { }
}

public class ConnectionPayload
{
    public string playerName { get; set; }
    public string gameVersion { get; set; }
}

public enum ConnectStatus { Undefined, Success, ServerFull, IncompatibleVersion }

public class HostState : MonoBehaviour
{
    private static int Connected => NetworkManager.Singleton.ConnectedClientsIds.Count;

    public void OnApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        var status = Connected >= GameCode.Int8("Runtime.dll/HostState", "OnApprovalCheck")
            ? ConnectStatus.ServerFull
            : GetConnectionStatus(Encoding.UTF8.GetString(request.Payload));
        response.Approved = status == ConnectStatus.Success;
        if (!response.Approved) response.Reason = status.ToString();
    }

    // The payload reader takes the fields it knows and ignores the rest.
    public ConnectStatus GetConnectionStatus(string payload)
    {
        if (Connected >= GameCode.Int8("Runtime.dll/HostState", "GetConnectionStatus")) return ConnectStatus.ServerFull;
        ConnectionPayload p = null;
        try { p = JsonSerializer.Deserialize<ConnectionPayload>(payload); } catch (JsonException) { }
        return p?.gameVersion == Game.Version ? ConnectStatus.Success : ConnectStatus.IncompatibleVersion;
    }
}

public class NetworkStateMachine : MonoBehaviour
{
    public bool IsServerFull() => NetworkManager.Singleton.ConnectedClientsIds.Count >= GameCode.Int8("Runtime.dll/NetworkStateMachine", "IsServerFull");
}

public class SteamLobbyService
{
    public int InitializeAsHost() => GameCode.Int32("Networking.Steam.dll/SteamLobbyService/<InitializeAsHost>d__3", "MoveNext");
}

// ---- the run ----------------------------------------------------------------------------------

public class GameplayPlayerManager : MonoBehaviour
{
    public readonly Il2CppSystem.Collections.Generic.List<ulong> Identities = new();
}

public class RunManager : NetworkBehaviour
{
    public int highestStrongerEnemiesCurseStacks;
    public int strongerEnemiesCursesTaken;

    public override void OnNetworkSpawn() { }

    public void StartRunOnServerRpc()
    {
        if (SendServerRpc(StartRunOnServerRpc)) return;
        Object.FindObjectOfType<ReviveManager>().InitializeOnServerRpc();
    }

    public void SetHighestStrongerEnemiesCurseStacks() => highestStrongerEnemiesCurseStacks = strongerEnemiesCursesTaken;

    public void Update() { }

    public void OnDestroy() { }
}

public class ReviveManager : NetworkBehaviour
{
    public const int RevivesPerWizard = 2;
    public NetworkVariable<int> CurrentRevives = new();

    // The shared pool is the sum of every wizard's revives.
    public void InitializeOnServerRpc()
    {
        if (SendServerRpc(InitializeOnServerRpc)) return;
        CurrentRevives.Value = Singleton<GameplayPlayerManager>.Instance.Identities.Count * RevivesPerWizard;
        InitializeOnClientsRpc(CurrentRevives.Value);
    }

    public void InitializeOnClientsRpc(int revives) => CurrentRevives.Value = revives;
}

public class DamageInfo
{
    public float amount;
}

public class HealthContainer : MonoBehaviour
{
    public float MaxHealth { get; set; }
    public float CurrentHealth { get; set; }
    public event Action<bool, DamageInfo> OnHealthDepleted;

    public bool IsHealthZero() => CurrentHealth <= 0f;

    public void TakeDamage(DamageInfo info)
    {
        if (IsHealthZero()) return;
        CurrentHealth = Math.Max(0f, CurrentHealth - info.amount);
        if (IsHealthZero()) OnHealthDepleted?.Invoke(false, info);
    }
}

public class EnemyHealthContainer : HealthContainer
{
    public float baseHealth = 100f;
    public float CalculateMaxHealth() => baseHealth;
    private void Awake() => MaxHealth = CurrentHealth = CalculateMaxHealth();
}

public class EnemyDifficultyParameters
{
    public float GetAttackMultiplier() => 1f;
}

public enum EnemyType { Skeleton, Imp, Golem }

public enum EnemySpawnRotation { None, RandomYRotation, RandomYRotationAroundAllAxis }

public class WaveConfiguration
{
    public class EnemyProbability
    {
        public EnemyType Type;
        public float Probability;
    }

    public Il2CppSystem.Collections.Generic.List<EnemyProbability> EnemyProbabilities = new()
    {
        new() { Type = EnemyType.Skeleton, Probability = 3f }, new() { Type = EnemyType.Imp, Probability = 1f },
    };
    public Il2CppSystem.Collections.Generic.List<EnemyProbability> EnemyProbabilitiesForSelectedWorld = new();

    public int MinNumberOfConcurrentEnemiesForDifficulty => 10;
    public int NumberOfEnemiesPerSpawnForCycle => 5;
    public float SpawnIntervalInSecondsForDifficultyAndCycle => 3f;
}

public class EliteEnemyConfiguration
{
    public EnemyType Type;
}

public class EnemyGroupSpawnConfig
{
    public EnemyType type;
    public int count;
    public Transform center;
    public float minDistance, maxDistance, height, spacing;
    public EnemySpawnRotation rotation;

    public EnemyGroupSpawnConfig(EnemyType type, int count, Transform center, float minDistance, float maxDistance,
        float height, float spacing, EnemySpawnRotation rotation) =>
        (this.type, this.count, this.center, this.minDistance, this.maxDistance, this.height, this.spacing, this.rotation) =
        (type, count, center, minDistance, maxDistance, height, spacing, rotation);
}

public class EnemySpawner : MonoBehaviour
{
    public int maxNumberOfConcurrentEnemies = 60;
    public WaveConfiguration currentWave = new();
    public int elitesSpawned;

    public void Update() { }

    public EnemyHealthContainer SpawnEnemy(EnemyType type, Vector3 position, float health = 100f)
    {
        var go = new GameObject(type.ToString());
        go.SetActive(false);
        var enemy = go.AddComponent<EnemyHealthContainer>();
        enemy.baseHealth = health;
        go.transform.position = position;
        go.SetActive(true);
        return enemy;
    }

    public void SpawnEliteEnemy(EliteEnemyConfiguration eliteEnemyConfig)
    {
        SpawnEnemy(eliteEnemyConfig.Type, Vector3.zero, 400f);
        elitesSpawned++;
    }

    public void SpawnGroupAsync(EnemyGroupSpawnConfig config)
    {
        for (int i = 0; i < config.count; i++)
        {
            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            float distance = UnityEngine.Random.Range(config.minDistance, config.maxDistance);
            SpawnEnemy(config.type, config.center.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance);
        }
        Game.Say($"{config.count} {config.type}(s) spawned round {config.center.name}.");
    }
}

public class CapturePoint : MonoBehaviour
{
    // Vanilla: faster with each wizard in range, up to four; with five or more the capture stops.
    public float GetPlayersInRangeSpeedMultiplier(int playersInRange) =>
        playersInRange >= 1 && playersInRange <= 4 ? 1f + 0.5f * (playersInRange - 1) : 0f;

    public float GetRadiusForNumberOfPlayers() => Game.ZoneRadius("Runtime.dll/CapturePoint", 8.25f, 0.4125f);
}

public class SacrificePoint : MonoBehaviour
{
    public float GetRadiusForNumberOfPlayers() => Game.ZoneRadius("Runtime.dll/SacrificePoint", 6f, 0.3f);
}

public class StoreManager : MonoBehaviour
{
    public float timeLeft;
    public void StartCountdown() => timeLeft = GameCode.Single("Runtime.dll/StoreManager", "StartCountdown");
}

// ---- bosses ----------------------------------------------------------------------------------

public enum BossType { BigEye, Wurm, Kiter }

public class BossConfig
{
    public BossType BossType;
    public NetworkObject BossPrefab;
}

public static class BossConfigRepository
{
    private static Il2CppSystem.Collections.Generic.List<BossConfig> configs;

    public static Il2CppSystem.Collections.Generic.List<BossConfig> Get()
    {
        if (configs != null) return configs;
        configs = new();
        foreach (BossType type in Enum.GetValues(typeof(BossType)))
        {
            var prefab = GameObject.Asset(type.ToString());
            var obj = prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BossPhase>();
            prefab.AddComponent<Renderer>().size = new Vector3(3f, 6f, 3f);
            var body = GameObject.Asset("Body");
            body.transform.SetParent(prefab.transform);
            body.AddComponent<EnemyHealthContainer>().baseHealth = 5000f;
            configs.Add(new BossConfig { BossType = type, BossPrefab = obj });
        }
        return configs;
    }
}

public class BossPhase : MonoBehaviour
{
    public float timeBetweenAttacks = 3f;
    public float delayBeforeFirstAttack = 2f;
    public void Awake() { }
}

public class EndBossObjective : NetworkBehaviour
{
    public BossConfig bossConfigToSpawn;
    public HealthContainer bossHealthContainer;
    public bool completed;

    // The closure the boss's death callbacks run on.
    public class __c__DisplayClass27_0
    {
        public EndBossObjective __4__this;
        public NetworkObject boss;

        public void Method_Internal_Void_Boolean_DamageInfo_PDM_0(bool b, DamageInfo info)
        {
            __4__this.completed = true;
            Game.Say("The boss is defeated: level complete.");
        }

        public void Method_Internal_Void_PDM_0()
        {
            Game.Say("The boss sinks away.");
            if (boss != null && boss.IsSpawned) boss.Despawn(true);
        }
    }

    public override void OnNetworkSpawn() { }

    internal void SpawnBoss()
    {
        var boss = NetworkManager.SpawnManager.InstantiateAndSpawn(bossConfigToSpawn.BossPrefab, destroyWithScene: true,
            position: transform.position, rotation: Quaternion.Euler(0f, 180f, 0f));
        bossHealthContainer = boss.GetComponentInChildren<HealthContainer>();
        var closure = new __c__DisplayClass27_0 { __4__this = this, boss = boss };
        bossHealthContainer.OnHealthDepleted += closure.Method_Internal_Void_Boolean_DamageInfo_PDM_0;
        bossHealthContainer.OnHealthDepleted += (_, _) => closure.Method_Internal_Void_PDM_0();
        InvokeEnemySpawnedRpc(new NetworkObjectReference(boss));
    }

    // Clients put the new boss on their boss panel.
    public void InvokeEnemySpawnedRpc(NetworkObjectReference enemy)
    {
        if (!enemy.TryGet(out var obj)) return;
        var panel = Object.FindObjectOfType<ObjectiveDetailPanel_BossHealth>();
        if (panel == null) return;
        panel.bossConfig = bossConfigToSpawn;
        panel.InitializeUIElements();
        panel.InitializeUIEvents(obj);
        panel.InitializeHealthBar(obj);
    }

    public void SetBossHealthContainerRpc(NetworkObjectReference boss, BossType bossType)
    {
        if (boss.TryGet(out var obj)) bossHealthContainer = obj.GetComponentInChildren<HealthContainer>();
    }
}

/// <summary>The boss status panel: the boss's name and health, or that it is defeated.</summary>
public class ObjectiveDetailPanel_BossHealth : MonoBehaviour
{
    public BossConfig bossConfig;
    public TextMeshProUGUI label;
    private string title = "";
    private HealthContainer shown;
    private bool defeated;

    public class __c__DisplayClass18_0
    {
        public EnemyHealthContainer healthContainer;
        public ObjectiveDetailPanel_BossHealth __4__this;

        public void Method_Internal_Void_Boolean_DamageInfo_PDM_0(bool b, DamageInfo info) => __4__this.defeated = true;
    }

    public void InitializeUIElements() => title = bossConfig.BossType.ToString();

    public void InitializeUIEvents(NetworkObject boss)
    {
        var closure = new __c__DisplayClass18_0 { __4__this = this, healthContainer = boss.GetComponentInChildren<EnemyHealthContainer>() };
        closure.healthContainer.OnHealthDepleted += closure.Method_Internal_Void_Boolean_DamageInfo_PDM_0;
    }

    public void InitializeHealthBar(NetworkObject boss)
    {
        shown = boss.GetComponentInChildren<HealthContainer>();
        defeated = false;
    }

    private void Update()
    {
        if (shown is null) return;
        label.text = defeated ? $"{title}: defeated" : $"{title}: {Mathf.CeilToInt(100f * shown.CurrentHealth / shown.MaxHealth)}%";
    }
}

// ---- the host program's handle on the game -----------------------------------------------------

/// <summary>The game's scenes and a player's actions, as the host program drives them.</summary>
public static class Game
{
    public const string Version = "0.9.1";
    private static readonly List<EnemyHealthContainer> bosses = new();

    public static NetworkManager Net => NetworkManager.Singleton;
    public static SessionManager Session => SingletonPersistent<SessionManager>.Instance;

    public static void Say(string text) => Console.WriteLine("[game] " + text);

    /// <summary>Starts the game: its managers live across scenes.</summary>
    public static void Boot()
    {
        var managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<NetworkManager>();
        managers.AddComponent<SessionManager>();
        managers.AddComponent<HostState>();
        managers.AddComponent<NetworkStateMachine>();
        Net.OnClientConnectedCallback += id =>
        {
            if (Net.IsServer && id != 0)
            {
                Session.AddPlayerData(new MainMenuPlayerData { clientId = id, playerName = "Wizard " + id });
                Say($"A wizard joined (client {id}).");
            }
            else if (!Net.IsServer) Say($"Joined the host's lobby as client {id}.");
        };
        Net.OnClientDisconnectCallback += id =>
        {
            if (Net.IsServer) { Session.RemovePlayerData(id); Say($"A wizard left (client {id})."); }
            else { Session.StopSession(); Say(Net.DisconnectReason == "" ? "Disconnected." : $"Disconnected: {Net.DisconnectReason}"); }
        };
    }

    // ---- lobby

    /// <summary>The main menu: four chairs round a table, a camera per chair, the Invite Friends button.</summary>
    public static void LoadMenu()
    {
        PlayerLoop.ClearScene();
        var lobby = new GameObject("Lobby");
        lobby.SetActive(false);
        var seats = new Transform[4];
        var cameras = new CinemachineVirtualCamera[4];
        for (int i = 0; i < 4; i++)
        {
            var turn = Quaternion.Euler(0f, 45f + 90f * i, 0f);
            seats[i] = new GameObject("Seat " + (i + 1)).transform;
            seats[i].position = turn * new Vector3(0f, 0f, -2f);
            seats[i].rotation = turn;
            seats[i].SetParent(lobby.transform);
            cameras[i] = new GameObject("Seat Camera " + (i + 1)).AddComponent<CinemachineVirtualCamera>();
            cameras[i].transform.position = seats[i].position + seats[i].forward * 2.5f + Vector3.up * 1.2f;
            cameras[i].transform.rotation = turn * Quaternion.Euler(10f, 180f, 0f);
            cameras[i].transform.SetParent(lobby.transform);
        }
        lobby.AddComponent<PlayerSeatUpdater>().seats = seats;
        lobby.AddComponent<MainMenuCameraController>().seatCameras = cameras;
        var button = new GameObject("InviteFriendsButton");
        button.transform.SetParent(lobby.transform);
        var text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
        text.text = "Invite Friends";
        text.fontSize = 30f;
        text.transform.SetParent(button.transform);
        button.AddComponent<InviteFriendsButton>();
        lobby.SetActive(true);
        Object.FindObjectOfType<PlayerSeatUpdater>().RefreshSeats();
    }

    /// <summary>Wizards join or leave until the lobby holds <paramref name="count"/>.</summary>
    public static void SetPlayers(int count)
    {
        var data = Session.playerData;
        while (data.Count > Math.Max(1, count)) Session.RemovePlayerData(data[data.Count - 1].clientId);
        for (ulong id = 100; data.Count < count; id++)
            if (!data.Exists(p => p.clientId == id)) Session.AddPlayerData(new MainMenuPlayerData { clientId = id, playerName = "Wizard " + (data.Count + 1) });
    }

    public static void Host(ushort port)
    {
        Listen(port);
        Say($"Hosting on port {Net.Port}: lobby of {new SteamLobbyService().InitializeAsHost()} wizards; "
            + $"the server counts as full at {GameCode.Int8("Runtime.dll/NetworkStateMachine", "IsServerFull")}.");
    }

    // The host's side: the game's approval check answers each joiner.
    private static void Listen(ushort port)
    {
        Net.Port = port;
        Net.ConnectionApprovalCallback = Object.FindObjectOfType<HostState>().OnApprovalCheck;
        Net.StartHost();
    }

    public static void Join(ushort port)
    {
        Net.Port = port;
        Net.NetworkConfig.ConnectionData = JsonSerializer.SerializeToUtf8Bytes(new ConnectionPayload { playerName = "Wizard", gameVersion = Version });
        if (Net.StartClient()) Say($"Connecting to port {port}...");
    }

    public static void Leave()
    {
        Net.Shutdown();
        Session.StopSession();
    }

    // ---- run

    public static RunManager Run => Object.FindObjectOfType<RunManager>();
    public static EnemySpawner Spawner => Object.FindObjectOfType<EnemySpawner>();

    private static T Spawned<T>(string name) where T : NetworkBehaviour
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>();
        var behaviour = go.AddComponent<T>();
        go.GetComponent<NetworkObject>().Spawn();
        return behaviour;
    }

    public static void StartRun()
    {
        if (Net.IsListening && !Net.IsServer) { Say("Only the host starts the run."); return; }
        if (!Net.IsListening) Listen(0);
        PlayerLoop.ClearScene();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 12f, -28f);
        camera.transform.rotation = Quaternion.Euler(15f, 0f, 0f);
        var hud = new GameObject("HUD").AddComponent<Canvas>();
        var panel = hud.gameObject.AddComponent<ObjectiveDetailPanel_BossHealth>();
        panel.label = new GameObject("Boss Panel").AddComponent<TextMeshProUGUI>();
        panel.label.transform.SetParent(hud.transform);
        var players = new GameObject("Players").AddComponent<GameplayPlayerManager>();
        foreach (var p in Session.playerData) players.Identities.Add(p.clientId);
        new GameObject("Enemy Spawner").AddComponent<EnemySpawner>();
        Spawned<ReviveManager>("Revive Manager");
        Spawned<RunManager>("Run Manager").StartRunOnServerRpc();
        Say($"Run started with {players.Identities.Count} wizard(s). Revive pool: {Object.FindObjectOfType<ReviveManager>().CurrentRevives.Value}.");
    }

    public static void EndRun()
    {
        if (Run == null) { Say("No run."); return; }
        Run.NetworkObject.Despawn(true);
        Say("Run over.");
        LoadMenu();
    }

    private static bool InRun()
    {
        if (Run != null && Spawner != null) return true;
        Say("No run: start one first.");
        return false;
    }

    public static void SpawnEnemy()
    {
        if (!InRun()) return;
        var enemy = Spawner.SpawnEnemy(EnemyType.Skeleton, new Vector3(0f, 0f, 20f));
        var wave = Spawner.currentWave;
        Say($"A Skeleton appears: health {enemy.MaxHealth:0.##}, damage x{new EnemyDifficultyParameters().GetAttackMultiplier():0.##}. "
            + $"Wave: at least {wave.MinNumberOfConcurrentEnemiesForDifficulty} at once, {wave.NumberOfEnemiesPerSpawnForCycle} per spawn, "
            + $"every {wave.SpawnIntervalInSecondsForDifficultyAndCycle:0.##} s; at most {Spawner.maxNumberOfConcurrentEnemies} alive.");
    }

    public static void SpawnElite()
    {
        if (!InRun()) return;
        int before = Spawner.elitesSpawned;
        Spawner.SpawnEliteEnemy(new EliteEnemyConfiguration { Type = EnemyType.Golem });
        Say($"Elite wave: {Spawner.elitesSpawned - before} elite Golem(s).");
    }

    public static void TakeCurse()
    {
        if (!InRun()) return;
        Run.strongerEnemiesCursesTaken++;
        Run.SetHighestStrongerEnemiesCurseStacks();
        Say($"Stronger Enemies curse taken ({Run.strongerEnemiesCursesTaken}); stacks in effect: {Run.highestStrongerEnemiesCurseStacks}.");
    }

    /// <summary>Zone radius for the lobby's wizards: it grows with each, clamped at four unless the clamp's jump is patched.</summary>
    internal static float ZoneRadius(string cls, float atFour, float perWizard)
    {
        float radius = atFour + perWizard * (Session.GetNumberOfPlayers() - 4);
        return radius > atFour && !GameCode.JumpsAlways(cls, "GetRadiusForNumberOfPlayers") ? atFour : radius;
    }

    /// <summary>A party of <paramref name="wizards"/> stands on a capture point.</summary>
    public static void Capture(int wizards)
    {
        SetPlayers(wizards);
        var go = new GameObject("Objectives");
        var capture = go.AddComponent<CapturePoint>();
        var sacrifice = go.AddComponent<SacrificePoint>();
        Say($"Capture point with {wizards} wizard(s) in range: speed {capture.GetPlayersInRangeSpeedMultiplier(wizards):0.##}x, "
            + $"radius {capture.GetRadiusForNumberOfPlayers():0.##}; sacrifice zone radius {sacrifice.GetRadiusForNumberOfPlayers():0.##}.");
        Object.Destroy(go);
    }

    public static void OpenShop()
    {
        var store = Object.FindObjectOfType<StoreManager>() ?? new GameObject("Store").AddComponent<StoreManager>();
        store.StartCountdown();
        Say($"Level-up shop: {store.timeLeft:0.#} s to choose.");
    }

    public static void FightBoss()
    {
        if (!InRun()) return;
        var go = new GameObject("End Boss Objective");
        go.transform.position = new Vector3(0f, 0f, 10f);
        go.AddComponent<NetworkObject>();
        var objective = go.AddComponent<EndBossObjective>();
        objective.bossConfigToSpawn = BossConfigRepository.Get()[0];
        go.GetComponent<NetworkObject>().Spawn();
        objective.SpawnBoss();
        var names = BossConfigRepository.Get().Select(c => c.BossPrefab.name).ToList();
        bosses.Clear();
        bosses.AddRange(Object.FindObjectsOfType<EnemyHealthContainer>().Where(h => names.Contains(h.GetComponentInParent<NetworkObject>()?.name.Replace("(Clone)", ""))));
        Say($"The final boss arrives: {bosses.Count} boss(es).");
        for (int i = 0; i < bosses.Count; i++)
        {
            var obj = bosses[i].GetComponentInParent<NetworkObject>();
            var phase = obj.GetComponent<BossPhase>();
            Say($"  boss {i}: {obj.name} at {obj.transform.position}, health {bosses[i].MaxHealth:0}, "
                + $"attacks every {phase.timeBetweenAttacks:0.##} s, first after {phase.delayBeforeFirstAttack:0.##} s");
        }
    }

    public static void HitBoss(int index)
    {
        if (index < 0 || index >= bosses.Count || bosses[index].WasCollected) { Say("No such boss."); return; }
        bosses[index].TakeDamage(new DamageInfo { amount = bosses[index].CurrentHealth });
        var objective = Object.FindObjectOfType<EndBossObjective>();
        int onBar = bosses.FindIndex(b => b == objective?.bossHealthContainer);
        Say($"Boss {index} is down. The boss health bar shows boss {onBar}.");
    }

    /// <summary>Every text on screen, as it reads (rich-text tags drawn, not shown).</summary>
    public static IEnumerable<string> ScreenTexts() =>
        Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.enabled && t.text != "")
            .Select(t => t.richText ? Regex.Replace(t.text, "<[^>]*>", "") : t.text);
}
