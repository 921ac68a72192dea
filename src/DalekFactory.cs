/*
 * Builds everything the Dalek needs at runtime and returns it for registration: an EnemyType with
 * spawn and stun settings, a network prefab assembled from components, and a terminal entry. The
 * prefab holds a NavMeshAgent, a DalekAI with its eye and two audio sources, a hit trigger and a
 * scan node. Sizes and offsets are multiplied by ModelScale, and several values come from Plugin
 * config, which must already be bound.
 */
using BepInEx;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;

namespace Daleks
{
    internal static class DalekFactory
    {
        public static (EnemyType type, TerminalNode file, TerminalKeyword keyword) Create()
        {
            float s = Plugin.ModelScale.Value;

            var enemy = ScriptableObject.CreateInstance<EnemyType>();
            enemy.name = "Dalek";
            enemy.enemyName = "Dalek";
            // Both curves are a constant 1 from 0 to 1.
            enemy.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemy.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            enemy.useNumberSpawnedFalloff = false;
            enemy.spawningDisabled = false;
            // At least one Dalek is allowed even if MaxCount is set to 0 or less.
            enemy.MaxCount = Mathf.Max(1, Plugin.MaxCount.Value);
            enemy.PowerLevel = 2f;
            enemy.isOutsideEnemy = false;
            enemy.isDaytimeEnemy = false;
            // With Health at 0 or less the Dalek cannot die and gets 999 HP below.
            enemy.canDie = Plugin.Health.Value > 0;
            enemy.destroyOnDeath = false;
            enemy.canBeStunned = true;
            enemy.stunTimeMultiplier = 1f;
            enemy.doorSpeedMultiplier = 1.5f;
            enemy.canSeeThroughFog = false;
            enemy.loudnessMultiplier = 1f;

            int enemiesLayer = LayerMask.NameToLayer("Enemies");
            int scanNodeLayer = LayerMask.NameToLayer("ScanNode");

            // ---------------------------------------------------------------- prefab
            var prefab = NetworkPrefabs.CreateNetworkPrefab("Dalek");
            prefab.layer = enemiesLayer;

            var agent = prefab.AddComponent<NavMeshAgent>();
            agent.speed = Plugin.PatrolSpeed.Value;
            agent.angularSpeed = 220f;
            agent.acceleration = 12f;
            agent.stoppingDistance = 0f;
            // The agent size follows the model scale.
            agent.radius = 0.5f * s;
            agent.height = 1.7f * s;
            agent.autoBraking = true;

            var ai = prefab.AddComponent<DalekAI>();
            ai.enemyType = enemy;
            ai.enemyHP = Plugin.Health.Value > 0 ? Plugin.Health.Value : 999;
            // This tick length is the step by which DalekAI.stateTimer grows.
            ai.AIIntervalTime = 0.15f;
            // One behaviour state is made per name, in the same order as the DalekAI state
            // constants.
            ai.enemyBehaviourStates = System.Array.ConvertAll(DalekAI.StateNames,
                                                              n => new EnemyBehaviourState { name = n });

            var eye = new GameObject("Eye").transform;
            eye.SetParent(prefab.transform, false);
            // The eye sits 1.5 × scale up and 0.45 × scale forward, and every sight line starts
            // from it.
            eye.localPosition = new Vector3(0f, 1.5f * s, 0.45f * s);
            ai.eye = eye;

            ai.creatureSFX = CreateAudio(prefab.transform, "DalekHum",
                                         maxDistance: 18f, height: 1f * s);
            ai.creatureVoice = CreateAudio(prefab.transform, "DalekVoice",
                                           maxDistance: 55f, height: 1.4f * s);
            // This overrides the minDistance of 2 from CreateAudio, so the shout stays loud
            // farther out.
            ai.creatureVoice.minDistance = 6f;
            ai.creatureVoice.gameObject.AddComponent<AudioReverbFilter>()
                              .reverbPreset = AudioReverbPreset.Hallway;
            ai.dieSFX = DalekSounds.Death;

            // collision : un trigger à la taille du corps, pour les coups des joueurs
            var col = new GameObject("DalekCollision");
            col.transform.SetParent(prefab.transform, false);
            col.layer = enemiesLayer;
            col.tag = "Enemy";
            var box = col.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, 0.85f * s, 0.05f * s);
            // At scale 1 the box is 1.15 × 1.7 × 1.35.
            box.size = new Vector3(1.15f, 1.7f, 1.35f) * s;
            // A kinematic Rigidbody without gravity is added alongside the trigger.
            var rb = col.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // Hits on the trigger are forwarded to this DalekAI.
            col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            // scan : "EXTERMINATE!" au scanner, sans entrée au bestiaire
            var node = new GameObject("ScanNode");
            node.transform.SetParent(prefab.transform, false);
            node.transform.localPosition = new Vector3(0f, 1.3f * s, 0f);
            node.layer = scanNodeLayer;
            var nodeCol = node.AddComponent<BoxCollider>();
            nodeCol.isTrigger = true;
            nodeCol.size = Vector3.one;
            var scanNode = node.AddComponent<ScanNodeProperties>();
            scanNode.headerText = "Dalek";
            scanNode.subText = "EXTERMINATE!";
            scanNode.nodeType = 1;
            scanNode.minRange = 1;
            scanNode.maxRange = 30;
            scanNode.requiresLineOfSight = true;
            scanNode.creatureScanID = -1;

            enemy.enemyPrefab = prefab;

            // ---------------------------------------------------------------- terminal
            var file = ScriptableObject.CreateInstance<TerminalNode>();
            file.name = "DalekFile";
            file.creatureName = "Daleks";
            file.clearPreviousText = true;
            file.maxCharactersToType = 35;
            file.displayText =
                "DALEKS\n\n" +
                "Sigurd's danger level: 90%\n\n" +
                "Mutants kaleds enfermés dans des blindages en polycarbide. Ils ne connaissent ni la pitié ni la peur, seulement un ordre : EXTERMINER.\n\n" +
                "Un Dalek patrouille en glissant lentement dans les couloirs, son œil bleu balayant tout devant lui. Quand il vous voit, il s'immobilise et hurle « EXTERMINATE! » avant de tirer. C'est votre seule chance : quittez sa ligne de mire avant la fin du mot.\n\n" +
                "Il entend le bruit et poursuit ce qu'il a perdu de vue. Son blindage résiste longtemps à la pelle, et le frapper le met en rage. Une grenade aveuglante l'étourdit.\n\n" +
                "Il ne monte pas les escaliers. Officiellement.\n\n";

            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = "DalekKeyword";
            // This is the word typed at the terminal to reach the entry.
            keyword.word = "daleks";
            keyword.isVerb = false;

            return (enemy, file, keyword);
        }

        /// <summary>
        /// Creates a fully 3D source with linear rolloff from 2 units to maxDistance, which does
        /// not start on its own.
        /// </summary>
        static AudioSource CreateAudio(Transform parent, string name, float maxDistance, float height)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(0f, height, 0f);
            var s = g.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 2f;
            s.maxDistance = maxDistance;
            s.dopplerLevel = 0f;   // pas d'effet Doppler
            return s;
        }
    }
}
