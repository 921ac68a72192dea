// Stand-in for the game itself: its players, the round with a plain generated inside level, the
// enemy base class, and the flow from the launch screen to the main menu, hosting, the lever, the
// landing and the main entrance. No scenes, no art and no real network: plain objects that compute
// from what the mod gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername;
        public int health = 100;
        public bool criticallyInjured, isPlayerDead, isPlayerControlled, isInsideFactory, isInHangarShipRoom = true;
        public float fearLevel, cameraUp;
        public Vector3 externalForces;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public Transform thisPlayerBody;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
                                 CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
                                 bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            externalForces += force;
            if (health > 0) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            var round = StartOfRound.Instance;
            round.allPlayersDead = !round.allPlayerScripts.Any(p => p.isPlayerControlled);
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel) fearLevel = targetFearLevel;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f,
                                   bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }
    }
}

/// <summary>
/// Only two causes here, while the game has many more.
/// </summary>
public enum CauseOfDeath { Unknown, Blast }
public enum ScreenShakeType { Small, Big }

public class SelectableLevel
{
    public string PlanetName;
}

public class EnemyBehaviourState
{
    public string name;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff, spawningDisabled, isOutsideEnemy, isDaytimeEnemy, canDie = true, destroyOnDeath,
                canBeStunned = true, canSeeThroughFog;
    public int MaxCount = 1;
    public float PowerLevel = 1f, stunTimeMultiplier = 1f, doorSpeedMultiplier = 1f, loudnessMultiplier = 1f;
}

public class TerminalNode : ScriptableObject
{
    public string displayText, creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

public class AISearchRoutine
{
    public bool inProgress;
    public readonly List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public float AIIntervalTime = 0.2f, stunNormalizedTimer;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public Transform eye;
    public AudioSource creatureSFX, creatureVoice;
    public AudioClip dieSFX;
    public NavMeshAgent agent;
    public GameObject[] allAINodes;
    public bool isEnemyDead, moveTowardsDestination = true;
    public PlayerControllerB targetPlayer;
    public Vector3 destination;
    AISearchRoutine currentSearch;
    float sinceInterval;

    public virtual void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        allAINodes = RoundManager.Instance.insideAINodes;
        destination = transform.position;
    }

    /// <summary>Runs the stun timer, and an AI tick every AIIntervalTime on the owner.</summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        if (!IsOwner) return;
        sinceInterval += Time.deltaTime;
        if (sinceInterval < AIIntervalTime) return;
        sinceInterval = 0f;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress) SearchStep();
        if (moveTowardsDestination && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && !agent.isOnNavMesh) return false;
        destination = position;
        moveTowardsDestination = true;
        return true;
    }

    /// <summary>Visits the AI nodes, nearest unvisited first, and starts over once all are seen.</summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        currentSearch.unsearchedNodes.Clear();
        currentSearch.currentTargetNode = null;
        SearchStep();
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) search.unsearchedNodes.Clear();
        if (currentSearch == search) currentSearch = null;
    }

    void SearchStep()
    {
        var s = currentSearch;
        var node = s.currentTargetNode;
        if (node != null && Vector3.Distance(transform.position, node.transform.position) > 1f) return;
        if (node != null) s.unsearchedNodes.Remove(node);
        if (s.unsearchedNodes.Count == 0) s.unsearchedNodes.AddRange(allAINodes.Where(n => n != node));
        s.currentTargetNode = s.unsearchedNodes.OrderBy(n => Vector3.Distance(transform.position, n.transform.position)).First();
        SetDestinationToPosition(s.currentTargetNode.transform.position);
    }

    /// <summary>A living, controlled player on this enemy's side of the building (unless that check
    /// is overridden), and not in the ship where that is asked.</summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false,
                                   bool overrideInsideFactoryCheck = false, bool mustBeControlled = false)
    {
        if (playerScript == null || playerScript.isPlayerDead || mustBeControlled && !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != enemyType.isOutsideEnemy;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
                                      bool playHitSFX = false, int hitID = -1) =>
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner) KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
    }

    /// <summary>Destroys it, or where its type can die: dead, stopped, its death sound played.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        if (destroy) { Destroy(gameObject); return; }
        if (!enemyType.canDie || isEnemyDead) return;
        isEnemyDead = true;
        agent.enabled = false;
        if (dieSFX != null) creatureVoice.PlayOneShot(dieSFX);
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime * enemyType.stunTimeMultiplier : 0f;
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    /// <summary>A weapon's hit on the enemy's trigger, handed to its AI.</summary>
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();
    void Awake() => Instance = this;
    /// <summary>
    /// Only records the shake type in the list, where the game plays a camera shake.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => shakes.Add(shakeType);
}

public class WalkieTalkie : MonoBehaviour
{
    public bool isBeingUsed;
    public AudioSource thisAudio;

    /// <summary>Plays the sound again on every walkie-talkie in use.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (clip == null) return;
        foreach (var w in FindObjectsOfType<WalkieTalkie>())
            if (w.isBeingUsed && w.thisAudio != null) w.thisAudio.PlayOneShot(clip, vol);
    }
}

public class Landmine : MonoBehaviour
{
    /// <summary>Kills the local player within killRange of its body, and hurts it within damageRange.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
                                      float damageRange = 1f, int nonLethalDamage = 50)
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        if (p == null) return;
        float d = Vector3.Distance(p.transform.position + Vector3.up, explosionPosition);
        if (d < killRange) p.DamagePlayer(p.health, causeOfDeath: CauseOfDeath.Blast);
        else if (d < damageRange) p.DamagePlayer(nonLethalDamage, causeOfDeath: CauseOfDeath.Blast);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
    public bool allPlayersDead, shipIsLeaving, inShipPhase = true, shipHasLanded;
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public SelectableLevel currentLevel = new SelectableLevel { PlanetName = "Lune d'essai" };
    public static readonly Vector3 ShipPosition = new Vector3(24f, 0f, -60f);

    /// <summary>Four player slots in the ship; the first is the host's, the local player.</summary>
    void Awake()
    {
        Instance = this;
        allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var body = new GameObject("Player" + i);
            body.transform.position = ShipPosition + Vector3.right * i;
            var p = allPlayerScripts[i] = body.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.playerUsername = "Joueur " + (i + 1);
            p.isPlayerControlled = i == 0;
            p.thisPlayerBody = body.transform;
            var cam = new GameObject("Camera");
            cam.transform.SetParent(body.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = cam.AddComponent<Camera>();
        }
        localPlayerController = allPlayerScripts[0];
    }

    public void StartGame()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        StartCoroutine(Land());
    }

    IEnumerator Land()
    {
        RoundManager.Instance.GenerateNewFloor();
        yield return new WaitForSeconds(3f);
        shipHasLanded = true;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public bool dungeonCompletedGenerating;
    public const int Rooms = 3;
    public const float RoomSize = 16f;

    void Awake() => Instance = this;

    /// <summary>A grid of square rooms, a wall on the Room layer between each two with a 2 m door
    /// in its middle, three AI nodes at random in each room, and the main entrance.</summary>
    public void GenerateNewFloor()
    {
        var level = new GameObject("Level").transform;
        var nodes = new List<GameObject>();
        for (int i = 0; i < Rooms; i++)
            for (int j = 0; j < Rooms; j++)
            {
                float x = i * RoomSize, z = j * RoomSize;
                for (int k = 0; k < 3; k++)
                {
                    var node = new GameObject("AINode") { tag = "AINode" };
                    node.transform.SetParent(level, false);
                    node.transform.position = new Vector3(x + Random.Range(2f, RoomSize - 2f), 0f, z + Random.Range(2f, RoomSize - 2f));
                    nodes.Add(node);
                }
                if (i > 0) Wall(level, new Vector3(x, 0f, z), Vector3.forward);
                if (j > 0) Wall(level, new Vector3(x, 0f, z), Vector3.right);
            }
        insideAINodes = nodes.ToArray();
        Entrance(level, new Vector3(RoomSize / 2f, 0f, 1.5f), false);
        Entrance(level, new Vector3(RoomSize / 2f, 0f, -20f), true);
        dungeonCompletedGenerating = true;
    }

    static void Wall(Transform level, Vector3 from, Vector3 along)
    {
        const float door = 2f, part = (RoomSize - door) / 2f;
        foreach (float at in new[] { part / 2f, RoomSize - part / 2f })
        {
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") };
            wall.transform.SetParent(level, false);
            wall.transform.position = from + along * at + Vector3.up * 2f;
            wall.AddComponent<BoxCollider>().size = along * part + new Vector3(0.3f, 4f, 0.3f);
        }
    }

    static void Entrance(Transform level, Vector3 at, bool toBuilding)
    {
        var e = new GameObject("EntranceTeleport");
        e.transform.SetParent(level, false);
        e.transform.position = at;
        e.AddComponent<EntranceTeleport>().isEntranceToBuilding = toBuilding;
    }

    /// <summary>The nearest point of the level's floor, or the position itself where none lies
    /// within sampleRadius.</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f)
    {
        float size = Rooms * RoomSize;
        var floor = new Vector3(Mathf.Clamp(pos.x, 0.5f, size - 0.5f), 0f, Mathf.Clamp(pos.z, 0.5f, size - 0.5f));
        return Vector3.Distance(floor, pos) <= sampleRadius ? floor : pos;
    }

    public NetworkObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, EnemyType enemyType)
    {
        var enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var net = enemy.GetComponent<NetworkObject>();
        net.Spawn();
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        return net;
    }

    /// <summary>Enemies within noiseRange of the noise hear it.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
                                 int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (var e in SpawnedEnemies.ToList())
            if (e != null && Vector3.Distance(e.transform.position, noisePosition) < noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;

    /// <summary>Takes the local player to the other side of this entrance.</summary>
    public void TeleportPlayer()
    {
        var exit = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        var p = GameNetworkManager.Instance.localPlayerController;
        if (exit == null || p == null) return;
        p.TeleportPlayer(exit.transform.position);
        p.isInsideFactory = isEntranceToBuilding;
        p.isInHangarShipRoom = false;
    }
}

public class StartMatchLever : MonoBehaviour
{
    public bool singlePlayerEnabled, leverHasBeenPulled;

    public void StartGame()
    {
        if (leverHasBeenPulled) StartOfRound.Instance.StartGame();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "SaveFile1";

    void Awake() => Instance = this;

    /// <summary>Hosts a game: the network as host, then the ship with its players, round, HUD and lever.</summary>
    public void StartHost()
    {
        NetworkManager.Singleton.StartHost();
        var ship = new GameObject("Ship");
        ship.AddComponent<HUDManager>();
        ship.AddComponent<RoundManager>();
        var round = ship.AddComponent<StartOfRound>();
        ship.AddComponent<StartMatchLever>();
        localPlayerController = round.localPlayerController;
        round.fullyLoadedPlayers.Add(NetworkManager.Singleton.LocalClientId);
    }
}

public class PreInitSceneScript : MonoBehaviour
{
    /// <summary>Leaves the launch screen for the main menu.</summary>
    public void ChooseLaunchOption(bool online)
    {
        Destroy(gameObject);
        new GameObject("MainMenu").AddComponent<MenuManager>().lobbyNameInputField = new TMP_InputField();
    }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public TMP_InputField lobbyNameInputField;
    bool hostSettingsOpen;

    public void ClickHostButton() => hostSettingsOpen = true;

    /// <summary>Hosts once the host settings are open and the lobby has a name.</summary>
    public void ConfirmHostButton()
    {
        if (!hostSettingsOpen || string.IsNullOrEmpty(lobbyNameInputField?.text)) return;
        GameNetworkManager.Instance.StartHost();
        Destroy(gameObject);
    }
}

public static class Game
{
    /// <summary>Boots to the launch screen, whose launch option opens the main menu.</summary>
    public static void Boot()
    {
        var net = new GameObject("NetworkManager");
        net.AddComponent<NetworkManager>();
        net.AddComponent<GameNetworkManager>();
        var init = new GameObject("InitScene");
        init.AddComponent<PreInitSceneScript>();
        init.AddComponent<MenuManager>().isInitScene = true;
    }
}
