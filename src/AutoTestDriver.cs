/*
 * Drives an automated in-game test of the Dalek enemy. The Start coroutine waits for the menu,
 * hosts a LAN game, pulls the start lever, waits for landing, enters the facility, then runs five
 * timed scenarios around the first living DalekAI; each scenario places the player with Spot and
 * TeleportTo and sets aimAt. While scenarios run, Monitor samples the Dalek's state every second,
 * LateUpdate heals the player and counts each heal as a hit, OnLog collects mod errors, and
 * OnFired counts shots. All of these records are keyed by the shared scenario field. Summary
 * prints them, and the application then quits, either after the last scenario or through Fail when
 * any step fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace Daleks
{
    /// <summary>
    /// Test automatique : lance une partie, place le joueur autour du Dalek
    /// et note états, tirs, dégâts et erreurs du mod.
    /// </summary>
    internal class AutoTestDriver : MonoBehaviour
    {
        /// <summary>
        /// Set true when Start begins; nothing in this class sets it back to false.
        /// </summary>
        internal static bool Active;

        private PlayerControllerB me;
        private DalekAI dalek;
        /// <summary>
        /// Target that LateUpdate turns the body and camera toward; null stops the aiming, which
        /// scenario 2 relies on.
        /// </summary>
        private Transform aimAt;
        /// <summary>
        /// Key for both per-scenario dictionaries. It stays "-" until the first Scenario call, so
        /// samples taken before that are recorded under "-".
        /// </summary>
        private string scenario = "-";
        private string shotDir;
        private readonly Dictionary<string, HashSet<string>> statesByScenario = new Dictionary<string, HashSet<string>>();
        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// shots counts Fired events; shotsHit counts heals in LateUpdate, so the two are not
        /// matched shot by shot.
        /// </summary>
        private int shots, shotsHit;
        private readonly Dictionary<string, int> damageByScenario = new Dictionary<string, int>();

        private static void Log(string s) => Plugin.Log.LogInfo("[AutoTest] " + s);

        private void OnEnable() => Application.logMessageReceived += OnLog;
        private void OnDisable() => Application.logMessageReceived -= OnLog;
        private void OnLog(string message, string stack, LogType type)
        {
            // Only errors and exceptions are kept; warnings and info messages are ignored.
            if (type != LogType.Error && type != LogType.Exception) return;
            // && binds tighter than ||, so this reads as (stack is non-null and mentions "Daleks")
            // or the message mentions "Dalek". Only the first line of the message is stored.
            if (stack != null && stack.Contains("Daleks") || message.Contains("Dalek"))
                errors.Add(message.Split('\n')[0]);
        }

        private void OnFired(DalekAI d)
        {
            shots++;
            // Only the first two shots get screenshots, named tir1 and tir2.
            if (shots <= 2) StartCoroutine(CaptureNextFrame("tir" + shots));
        }

        private IEnumerator CaptureNextFrame(string name)
        {
            // Yielding null defers the capture to the next frame instead of the frame in which the
            // event fired.
            yield return null;
            ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, name + ".png"));
            Log("Capture : " + name + ".png");
        }

        private IEnumerator Capture(string name)
        {
            // Captures after the frame has rendered. The half-second wait that follows also delays
            // the caller, because Start yields on this coroutine.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, name + ".png"));
            Log("Capture : " + name + ".png");
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Overwrites any earlier records for this name, runs setup once, then waits the full
        /// duration. A throwing setup is recorded as an error, and the scenario still waits.
        /// </summary>
        private IEnumerator Scenario(string name, float duration, Action setup)
        {
            scenario = name;
            statesByScenario[name] = new HashSet<string>();
            damageByScenario[name] = 0;
            Log($"===== Scénario {name} ({duration:0} s) =====");
            try { setup(); }
            catch (Exception e) { errors.Add("setup " + name + ": " + e.Message); Log($"ERREUR setup : {e}"); }
            yield return new WaitForSeconds(duration);
        }

        private IEnumerator Monitor()
        {
            // Never exits by itself; it keeps sampling until the object stops or the application
            // quits.
            while (true)
            {
                if (me != null && dalek != null)
                {
                    string st = dalek.isEnemyDead ? "Mort" : StateName(dalek);
                    // Covers the "-" key, since Monitor's first sample happens before any Scenario
                    // call.
                    if (!statesByScenario.ContainsKey(scenario)) statesByScenario[scenario] = new HashSet<string>();
                    statesByScenario[scenario].Add(st);
                    Log($"[{scenario}] Dalek {st} d={Vector3.Distance(dalek.transform.position, me.transform.position):0.0} PV={dalek.enemyHP} "
                        + $"cible={(dalek.targetPlayer != null ? dalek.targetPlayer.playerUsername : "-")} "
                        + $"voix={(dalek.creatureVoice.isPlaying ? dalek.creatureVoice.clip?.name : "-")} "
                        + $"bourdon={dalek.creatureSFX.volume:0.00}");
                }
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Looked up by reflection. If the field does not exist, this is null and the ?. on
        /// SetValue skips it.
        /// </summary>
        static readonly FieldInfo CameraUp = typeof(PlayerControllerB)
            .GetField("cameraUp", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>Tourne le corps et la caméra du joueur vers aimAt.</summary>
        private void LateUpdate()
        {
            if (me == null || me.isPlayerDead) return;

            // Any health below 100 counts as one hit and is restored to full, so damage never
            // accumulates. Two hits landing between frames count only once.
            if (me.health < 100)
            {
                // TryGetValue covers damage taken before the first scenario, while scenario is
                // still "-".
                damageByScenario[scenario] = damageByScenario.TryGetValue(scenario, out int d) ? d + 1 : 1;
                shotsHit++;
                Log($"[{scenario}] Joueur touché : PV {me.health} -> soigné à 100.");
                me.health = 100;
                me.criticallyInjured = false;
            }

            if (aimAt == null) return;
            // Aims 1.1 m above the target's origin, measured from the camera.
            Vector3 delta = aimAt.position + Vector3.up * 1.1f - me.gameplayCamera.transform.position;
            Vector3 flat = new Vector3(delta.x, 0, delta.z);
            // Below 0.1 m of horizontal distance (0.01 squared), LookRotation would get a
            // near-zero vector, so aiming is skipped.
            if (flat.sqrMagnitude < 0.01f) return;
            me.thisPlayerBody.rotation = Quaternion.LookRotation(flat);
            // Example: with delta.y = 1 and a flat distance of 1, pitch is -45. A negative x angle
            // tilts the camera up toward a higher target.
            float pitch = -Mathf.Atan2(delta.y, flat.magnitude) * Mathf.Rad2Deg;
            CameraUp?.SetValue(me, pitch);
            me.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0);
        }

        /// <summary>Point sur le NavMesh autour du Dalek à une distance voulue, selon la ligne de vue.</summary>
        private Vector3 Spot(Vector3 from, float minD, float maxD, bool needSight, bool needHidden = false)
        {
            // Candidates are limited to the inside AI nodes, skipping destroyed ones.
            List<Vector3> nodes = RoundManager.Instance.insideAINodes
                .Where(n => n != null)
                .Select(n => n.transform.position)
                .ToList();

            Vector3? best = null;
            float bestScore = float.MaxValue;

            foreach (Vector3 node in nodes)
            {
                float d = Vector3.Distance(node, from);
                if (d < minD || d > maxD) continue;
                // The line of sight is tested 1.5 m above both points, against the round's
                // collider, room and default mask, ignoring triggers.
                bool blocked = Physics.Linecast(node + Vector3.up * 1.5f, from + Vector3.up * 1.5f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                if (needSight && blocked) continue;
                if (needHidden && !blocked) continue;
                // Prefers the node closest to the middle of the range. For 3.5–7 m the middle is
                // 5.25, so a node at 6 m scores 0.75.
                float score = Mathf.Abs(d - (minD + maxD) * 0.5f);
                if (score < bestScore) { bestScore = score; best = node; }
            }

            if (best == null)
            {
                Log($"Aucun point idéal ({minD}-{maxD} m, vue={needSight}) : placement devant le Dalek.");
                // The fallback ignores the sight and maxD rules. It puts a point in front of the
                // Dalek at max(minD, 3) m; for minD = 2 that is 3 m.
                Vector3 fallback = from + dalek.transform.forward * Mathf.Max(minD, 3f);
                return RoundManager.Instance.GetNavMeshPosition(fallback, default(NavMeshHit), 5f);
            }
            return best.Value;
        }

        private void TeleportTo(Vector3 pos)
        {
            me.TeleportPlayer(pos, false, 0f, false, true);
            // Spot only returns inside nodes or a point near the Dalek, so the flag is set to
            // match.
            me.isInsideFactory = true;
            Log($"Joueur téléporté en {pos} (à {Vector3.Distance(pos, dalek.transform.position):0.0} m du Dalek).");
        }

        private static DalekAI FindDalek()
        {
            List<EnemyAI> enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            if (enemies == null) return null;
            // Returns the first living Dalek; dead or non-Dalek entries are skipped.
            return enemies.OfType<DalekAI>().FirstOrDefault(d => d != null && !d.isEnemyDead);
        }

        private static string StateName(EnemyAI e)
        {
            int index = e.currentBehaviourStateIndex;
            // Falls back to the raw index when there is no state array or the index is out of
            // range. For example, index 3 with two states gives "3".
            if (e.enemyBehaviourStates == null || index < 0 || index >= e.enemyBehaviourStates.Length)
                return index.ToString();
            return e.enemyBehaviourStates[index].name;
        }

        private IEnumerator Start()
        {
            Active = true;
            shotDir = Path.Combine(Paths.ConfigPath, "Daleks", "autotest");
            Directory.CreateDirectory(shotDir);
            Log("Démarrage du test automatique.");

            // Attend le vrai menu (pas la scène de chargement, partagée par les deux).
            yield return WaitFor(() => FindObjectOfType<PreInitSceneScript>() != null || MainMenu() != null, 90);
            PreInitSceneScript pre = FindObjectOfType<PreInitSceneScript>();
            if (pre != null)
            {
                yield return new WaitForSeconds(2f);
                pre.ChooseLaunchOption(false); // LAN
                Log("Mode LAN choisi.");
            }

            MenuManager menu = null;
            // The lambda assigns menu, so the found instance is kept after the wait ends.
            yield return WaitFor(() => (menu = MainMenu()) != null, 120);
            // WaitFor ends silently on timeout, so each wait is followed by its own check.
            if (menu == null) { Fail("menu principal introuvable"); yield break; }
            yield return new WaitForSeconds(4f);

            // Évite "Host Name is Empty".
            GameNetworkManager.Instance.currentSaveFileName = "LCDalekAutoTest";
            menu.ClickHostButton();
            yield return new WaitForSeconds(1f);
            menu.lobbyNameInputField.text = "DalekAutoTest";
            menu.ConfirmHostButton();
            Log("Partie LAN hébergée (sauvegarde LCDalekAutoTest).");

            // Waits up to 120 s for the local player, the ship phase, and at least one fully
            // loaded player.
            yield return WaitFor(() =>
                StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null
                && StartOfRound.Instance.inShipPhase && StartOfRound.Instance.fullyLoadedPlayers.Count > 0, 120);
            if (StartOfRound.Instance == null) { Fail("vaisseau non chargé"); yield break; }
            yield return new WaitForSeconds(6f);

            StartMatchLever lever = FindObjectOfType<StartMatchLever>();
            // Both flags are set directly before StartGame is called from code.
            lever.singlePlayerEnabled = true;
            lever.leverHasBeenPulled = true;
            lever.StartGame();
            Log($"Levier tiré, lune : {StartOfRound.Instance.currentLevel.PlanetName}.");

            // Up to 240 s for landing and dungeon generation; only the landing is checked
            // afterward.
            yield return WaitFor(() => StartOfRound.Instance.shipHasLanded && RoundManager.Instance.dungeonCompletedGenerating, 240);
            if (!StartOfRound.Instance.shipHasLanded) { Fail("le vaisseau n'a pas atterri"); yield break; }
            Log("Atterri.");

            me = StartOfRound.Instance.localPlayerController;
            yield return new WaitForSeconds(4f);

            // The main entrance is identified as entrance id 0 on the outside side.
            EntranceTeleport door = FindObjectsOfType<EntranceTeleport>()
                .FirstOrDefault(e => e.entranceId == 0 && e.isEntranceToBuilding);
            if (door == null) { Fail("entrée principale introuvable"); yield break; }
            door.TeleportPlayer();
            yield return new WaitForSeconds(2f);
            Log($"Dans l'installation : {me.isInsideFactory}.");

            yield return WaitFor(() => (dalek = FindDalek()) != null, 30);
            if (dalek == null) { Fail("aucun Dalek (SpawnAtStart activé ?)"); yield break; }
            Log($"Dalek présent, PV {dalek.enemyHP}.");

            StartCoroutine(Monitor());
            // Shots are counted only from this point on.
            DalekAI.Fired += OnFired;

            // Portrait : entre 3,5 et 7 m, en vue.
            yield return Scenario("0-portrait", 6, () =>
            {
                TeleportTo(Spot(dalek.transform.position, 3.5f, 7f, true));
                aimAt = dalek.transform;
            });
            yield return Capture("portrait");

            // A découvert : poursuite, tirs.
            yield return Scenario("1-a-decouvert", 25, () =>
            {
                TeleportTo(Spot(dalek.transform.position, 9f, 16f, true));
                aimAt = dalek.transform;
            });

            // Caché : le joueur à plus de 35 m, hors de vue du Dalek.
            yield return Scenario("2-cache-loin", 25, () =>
            {
                // Aiming is cleared first, and only nodes blocked from the Dalek at 35–120 m
                // qualify.
                aimAt = null;
                TeleportTo(Spot(dalek.transform.position, 35f, 120f, false, true));
            });

            // Coups de pelle.
            yield return Scenario("3-coups-de-pelle", 15, () =>
            {
                TeleportTo(Spot(dalek.transform.position, 2f, 4f, true));
                aimAt = dalek.transform;
                // Three hits of 1 damage each, all delivered at once during setup.
                for (int i = 0; i < 3; i++)
                    dalek.HitEnemyOnLocalClient(1, me.transform.forward, me, true);
            });

            // Destruction.
            yield return Scenario("4-destruction", 10, () =>
            {
                TeleportTo(Spot(dalek.transform.position, 6f, 10f, true));
                aimAt = dalek.transform;
                // A single 50-damage hit; the "detruit" capture follows once the 10 s scenario
                // ends.
                dalek.HitEnemyOnLocalClient(50, me.transform.forward, me, true);
            });
            yield return Capture("detruit");

            Summary();
            yield return new WaitForSeconds(3f);
            Application.Quit();
        }

        /// <summary>
        /// Excludes the init-scene menu and requires the lobby name field that Start fills in.
        /// </summary>
        private static MenuManager MainMenu()
            => FindObjectsOfType<MenuManager>()
                .FirstOrDefault(m => !m.isInitScene && m.lobbyNameInputField != null);

        private static IEnumerator WaitFor(Func<bool> cond, float timeout)
        {
            // Counts timeout in 0.5 s steps, so time spent evaluating the condition is not
            // included. A timeout of 90 allows up to 180 checks.
            for (float t = 0; t < timeout; t += 0.5f)
            {
                bool ok = false;
                // A condition that throws, such as one touching a singleton that is not yet
                // created, counts as false.
                try { ok = cond(); } catch { }
                if (ok) yield break;
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Callers follow Fail with yield break, so no later step runs.
        /// </summary>
        private void Fail(string why) { Log("ÉCHEC : " + why); Summary(); Application.Quit(); }

        private void Summary()
        {
            Log("===== RÉSUMÉ =====");
            foreach (var kv in statesByScenario)
                Log($"{kv.Key} : états {string.Join(", ", kv.Value.OrderBy(s => s))} ; touché {(damageByScenario.TryGetValue(kv.Key, out int d) ? d : 0)} fois");
            Log($"Tirs : {shots}, touchés : {shotsHit}. Sons : {DalekSounds.Short.Count} courts, {DalekSounds.Long.Count} longs.");
            // Repeated errors are removed and at most ten are listed.
            Log(errors.Count == 0 ? "Aucune erreur du mod." : $"{errors.Count} erreur(s) du mod : {string.Join(" | ", errors.Distinct().Take(10))}");
        }
    }
}
