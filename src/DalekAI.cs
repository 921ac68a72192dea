/*
 * Runs a four-state enemy: Patrol, Hunt, Exterminate and Recover. DoAIInterval dispatches each AI
 * tick to a per-state method that sets agent speed, looks for players and switches state. Any
 * sighting or retaliation goes through BeginExterminate, which picks a shout clip, sets the windup
 * and sends a lock through DalekNet. Once the windup has passed, DoExterminate sends a fire
 * message. OnLockLocal and OnFireLocal play the local effects and apply damage only when the local
 * player is the target, while Update animates the model and drives hum and mouth from measured
 * motion and voice output.
 */
using System;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;

namespace Daleks
{
    /// <summary>
    /// Un mutant kaled dans un caisson blindé. Il patrouille en glissant lentement, son œil
    /// balayant les couloirs. S'il voit un joueur il s'immobilise, hurle "EXTERMINATE!" et
    /// tire son éradicateur. Il suit les bruits, et le frapper le met en rage.
    /// </summary>
    public class DalekAI : EnemyAI
    {
        /// <summary>
        /// The indices must match the order of StateNames, which also builds enemyBehaviourStates
        /// in DalekFactory and labels debug logs, so a new state needs a name at the same index.
        /// </summary>
        public const int Patrol = 0, Hunt = 1, Exterminate = 2, Recover = 3;
        public static readonly string[] StateNames = { "Patrol", "Hunt", "Exterminate", "Recover" };

        /// <summary>
        /// This routine is restarted by DoPatrol whenever it is not running, and stopped when the
        /// Dalek leaves Patrol, locks onto a player or dies.
        /// </summary>
        private readonly AISearchRoutine patrol = new AISearchRoutine();
        private DalekModel model;

        /// <summary>
        /// Holds the last place a target was seen or a loud noise was heard. Hunt walks here, and
        /// DoExterminate aims here when the target is hidden.
        /// </summary>
        private Vector3 lastSeenPos;
        /// <summary>
        /// Holds the seconds since the last SwitchState, counted in AIIntervalTime steps per tick,
        /// not frame time.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Holds the seconds to stay in Exterminate before firing, set by BeginExterminate.
        /// </summary>
        private float windup;
        /// <summary>
        /// lastPos and moveSpeed give the smoothed horizontal speed in units per second, and they
        /// feed only the hum.
        /// </summary>
        private Vector3 lastPos;
        private float moveSpeed;
        /// <summary>
        /// Holds the seconds of hit shake left.
        /// </summary>
        private float flinch;
        /// <summary>
        /// The mouth level jumps to the measured voice level and falls by 4 per second.
        /// </summary>
        private float speakLevel;
        /// <summary>
        /// This buffer is reused for GetOutputData, and its 256 length is the number of samples
        /// averaged for lip sync.
        /// </summary>
        private readonly float[] voiceBuffer = new float[256];
        /// <summary>
        /// A random offset between 0 and 10 keeps several Daleks from sweeping and bobbing in step.
        /// </summary>
        private float scanPhase;

        // le Dalek vient de tirer
        internal static event Action<DalekAI> Fired;

        // murs et décor : ce qui bloque la vue et le tir
        private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        /// <summary>
        /// Can be null, and callers check for that.
        /// </summary>
        private static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        // ==================================================================== vie

        public override void Start()
        {
            // If the model is null, Update skips all animation and LookForPlayer falls back to
            // transform.forward.
            model = DalekModel.Build(transform, Plugin.ModelScale.Value);
            base.Start();
            DalekNet.EnsureRegistered();
            lastPos = transform.position;
            scanPhase = UnityEngine.Random.Range(0f, 10f);

            // le hum est spatial : plus près, plus fort
            creatureSFX.clip = DalekSounds.Hum;
            creatureSFX.loop = true;
            // The hum starts silent, and Update raises it toward 0.15–0.6 depending on speed.
            creatureSFX.volume = 0f;
            creatureSFX.Play();
            creatureVoice.volume = Plugin.VoiceVolume.Value;
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead) return;

            var round = StartOfRound.Instance;
            // The agent is halted and no state runs while there is no round, all players are dead,
            // the ship is leaving or there are no AI nodes.
            if (round == null || round.allPlayersDead || round.shipIsLeaving
                || allAINodes == null || allAINodes.Length == 0)
            {
                agent.speed = 0f;
                return;
            }

            // The timer still advances while stunned, so the RecoverTime of a Recover entered
            // through a stun may already be spent when the stun ends.
            stateTimer += AIIntervalTime;

            // étourdi : il s'arrête où il est
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                // A stun during the windup cancels the shot.
                if (currentBehaviourStateIndex == Exterminate) SwitchState(Recover);
                return;
            }

            switch (currentBehaviourStateIndex)
            {
                case Patrol: DoPatrol(); break;
                case Hunt: DoHunt(); break;
                case Exterminate: DoExterminate(); break;
                case Recover: DoRecover(); break;
            }
        }

        // ============================================================== conduite

        private void DoPatrol()
        {
            agent.speed = Plugin.PatrolSpeed.Value;
            var target = LookForPlayer();
            if (target != null) { BeginExterminate(target, angry: false); return; }

            // The search restarts from the current position whenever it is not running, for
            // example after a Hunt, because SwitchState stopped it.
            if (!patrol.inProgress) StartSearch(transform.position, patrol);
        }

        private void DoHunt()
        {
            agent.speed = Plugin.HuntSpeed.Value;
            var target = LookForPlayer();
            if (target != null) { BeginExterminate(target, angry: false); return; }

            // arrivé sur place sans rien voir : retour à la patrouille
            if (!SetDestinationToPosition(lastSeenPos, true) || stateTimer > 15f
                || (stateTimer > 1f && Vector3.Distance(transform.position, lastSeenPos) < 1.5f))
                SwitchState(Patrol);
        }

        private void DoExterminate()
        {
            agent.speed = 0f;
            var target = targetPlayer;
            // Losing the target during the windup skips to Recover without a shot.
            if (target == null || !PlayerIsTargetable(target, false, false, true))
            { SwitchState(Recover); return; }

            // The point is refreshed every tick of the windup, so a blind shot goes to the
            // freshest position.
            if (CanSee(target)) lastSeenPos = target.transform.position;

            // il s'arrête, hurle et pivote : le joueur a le temps de fuir
            if (stateTimer < windup) return;

            // s'il voit la cible, il vise droit sur elle ; sinon là où il l'a vue en dernier
            var aim = CanSee(target) ? target.transform.position + Vector3.up * 1.1f
                                     : lastSeenPos + Vector3.up * 1.1f;
            if (Plugin.DebugLogs.Value)
                Plugin.Log.LogInfo($"[Dalek] tire sur {target.playerUsername} (visible : {CanSee(target)})");
            // playerClientId is sent as an int and used on arrival as an index into
            // allPlayerScripts.
            DalekNet.SendFire(this, (int)target.playerClientId, aim);
            SwitchState(Recover);
        }

        private void DoRecover()
        {
            agent.speed = 0f;
            // The Dalek stays still until RecoverTime has passed since entering Recover.
            if (stateTimer < Plugin.RecoverTime.Value) return;

            var target = targetPlayer;
            // The previous target is rechecked first, needing only sight and SightRange and not
            // the view cone, so the Dalek keeps firing at a visible victim.
            if (target != null && PlayerIsTargetable(target, false, false, true) && CanSee(target)
                && Vector3.Distance(target.transform.position, transform.position) < Plugin.SightRange.Value)
            { BeginExterminate(target, angry: false); return; }

            var seen = LookForPlayer();
            if (seen != null) { BeginExterminate(seen, angry: false); return; }

            // plus rien à sa vue : il n'abandonne pas, il va voir
            if (target != null && !target.isPlayerDead) SwitchState(Hunt);
            else { targetPlayer = null; SwitchState(Patrol); }
        }

        private void BeginExterminate(PlayerControllerB p, bool angry)
        {
            if (patrol.inProgress) StopSearch(patrol);

            targetPlayer = p;
            lastSeenPos = p.transform.position;
            // Clearing the destination flag and the path stops the glide along an old route, and
            // SwitchState sets the flag again only for Hunt.
            moveTowardsDestination = false;
            if (agent.isOnNavMesh) agent.ResetPath();

            // Anger needs at least one long clip. Otherwise the short pool and the unshortened
            // windup are used.
            angry = angry && DalekSounds.Long.Count > 0;
            var pool = angry ? DalekSounds.Long : DalekSounds.Short;
            // With an empty pool, clip is -1 and windup falls back to 1.8 s.
            int clip = pool.Count > 0 ? UnityEngine.Random.Range(0, pool.Count) : -1;
            float clipLen = clip >= 0 ? pool[clip].length : 1.8f;
            // fin du cri = coup : le trait part quand le cri se termine
            windup = Plugin.AimTime.Value > 0f
                ? Plugin.AimTime.Value
                : (angry ? clipLen - 0.3f : clipLen);
            // targetPlayer is already set here, so the debug log in SwitchState names it.
            SwitchState(Exterminate);
            DalekNet.SendLock(this, (int)p.playerClientId, clip, angry);
        }

        private void SwitchState(int state)
        {
            if (Plugin.DebugLogs.Value && state != currentBehaviourStateIndex)
                Plugin.Log.LogInfo($"[Dalek] {StateNames[currentBehaviourStateIndex]} -> {StateNames[state]}"
                                   + (targetPlayer != null ? $" (cible {targetPlayer.playerUsername})" : ""));
            // Every call resets the timer, even when switching to the current state.
            stateTimer = 0f;
            if (state != Patrol && patrol.inProgress) StopSearch(patrol);
            // Hunt turns movement back on after BeginExterminate cleared it.
            if (state == Hunt) moveTowardsDestination = true;
            SwitchToBehaviourState(state);
        }

        // ------------------------------------------------------------ perception

        private PlayerControllerB LookForPlayer()
        {
            // bestDist starts at SightRange and shrinks with each visible player, so the closest
            // one is returned, or null when none qualifies.
            PlayerControllerB best = null;
            float bestDist = Plugin.SightRange.Value;
            var eyePos = eye.position;
            // The head sweeps independently of the body, so the view cone follows the head.
            var fwd = model != null ? model.Head.forward : transform.forward;

            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!PlayerIsTargetable(p, false, false, true)) continue;
                var to = p.gameplayCamera.transform.position - eyePos;
                float d = to.magnitude;
                if (d >= bestDist) continue;
                // Within 4 units any direction counts. Beyond that the player must lie within half
                // of SightAngle from the head's forward, for example 45° either side for a
                // SightAngle of 90.
                if (d > 4f && Vector3.Angle(fwd, to) > Plugin.SightAngle.Value * 0.5f) continue;
                if (CanSee(p)) { best = p; bestDist = d; }
            }
            return best;
        }

        private bool CanSee(PlayerControllerB p)
        {
            var origin = eye.position;
            bool blockedCam = Physics.Linecast(origin, p.gameplayCamera.transform.position, Mask,
                                               QueryTriggerInteraction.Ignore);
            bool blockedBody = Physics.Linecast(origin, p.transform.position + Vector3.up * 1f, Mask,
                                                QueryTriggerInteraction.Ignore);
            // Two lines are cast, to the camera and to one unit above the feet, ignoring triggers.
            // Either clear line counts as seen, so a player half behind cover is still seen.
            return !blockedCam || !blockedBody;
        }

        // ------------------------------------------------------------- réactions

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // Only the owner reacts, and only while alive, unstunned, and in Patrol or Hunt.
            if (!IsOwner || isEnemyDead || stunNormalizedTimer > 0f) return;
            int s = currentBehaviourStateIndex;
            if (s != Patrol && s != Hunt) return;

            // Noises quieter than 0.5 or repeated more than 5 times in one spot are ignored.
            if (noiseLoudness < 0.5f || timesPlayedInOneSpot > 5) return;
            // Hearing range grows with loudness: 0.5 reaches 20 units and 1.0 reaches 35.
            if (Vector3.Distance(noisePosition, transform.position) > 30f * noiseLoudness + 5f) return;

            lastSeenPos = noisePosition;
            if (s == Patrol) SwitchState(Hunt);
            else stateTimer = 0f;   // il se retourne vers le bruit
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
                                      bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;

            // The clank and flinch play wherever HitEnemy runs, while damage and retaliation below
            // are owner-only.
            creatureVoice.PlayOneShot(DalekSounds.Clank, 0.9f);
            WalkieTalkie.TransmitOneShotAudio(creatureVoice, DalekSounds.Clank, 0.6f);

            flinch = 0.3f;

            if (!IsOwner) return;

            // A Health of 0 or less leaves enemyHP untouched, matching the 999 HP and canDie false
            // set in DalekFactory.
            if (Plugin.Health.Value > 0)
            {
                enemyHP -= force;
                // Returning here keeps a killing blow from starting a retaliation.
                if (enemyHP <= 0) { KillEnemyOnOwnerClient(); return; }
            }

            if (Plugin.DebugLogs.Value)
                Plugin.Log.LogInfo($"[Dalek] touché ({force}), PV restants {enemyHP}");

            // frappé : il se retourne contre qui l'a frappé, en colère
            if (playerWhoHit != null && currentBehaviourStateIndex != Exterminate && PlayerIsTargetable(playerWhoHit, false, false, true))
                BeginExterminate(playerWhoHit, angry: true);
        }

        public override void KillEnemy(bool destroy = false)
        {
            creatureVoice.Stop();
            creatureSFX.Stop();
            base.KillEnemy(destroy);
            // The rest runs only when the body is kept and death took effect.
            if (destroy || !isEnemyDead) return;

            if (patrol.inProgress) StopSearch(patrol);
            model?.SetDead();
            if (Plugin.ExplodeOnDeath.Value)
                Landmine.SpawnExplosion(transform.position + Vector3.up * (0.9f * Plugin.ModelScale.Value),
                                        true, 0f, 3f, 25);
        }

        // ============================================================= effets locaux

        /// <summary>Il crie, et chacun à proximité sent monter la peur.</summary>
        public void OnLockLocal(int player, int clip, bool angry)
        {
            if (isEnemyDead) return;

            var all = StartOfRound.Instance.allPlayerScripts;
            // An index outside allPlayerScripts leaves targetPlayer null.
            targetPlayer = player >= 0 && player < all.Length ? all[player] : null;

            var pool = angry ? DalekSounds.Long : DalekSounds.Short;
            // The sent clip is used if it is valid for this pool. Otherwise a random clip from the
            // pool is used, or nothing if the pool is empty.
            AudioClip c = clip >= 0 && clip < pool.Count ? pool[clip]
                        : (pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null);
            if (c != null)
            {
                // Stopping first cuts off any shout still playing.
                creatureVoice.Stop();
                creatureVoice.clip = c;
                creatureVoice.Play();
                WalkieTalkie.TransmitOneShotAudio(creatureVoice, c, 0.7f);
            }

            var local = LocalPlayer;
            if (local == null || local.isPlayerDead) return;
            // The target's fear jumps to 1.0 when the Dalek is angry and 0.8 otherwise, and any
            // other player within 15 units gets 0.4.
            if (local == targetPlayer)
            {
                local.JumpToFearLevel(angry ? 1f : 0.8f);
            }
            else if (Vector3.Distance(local.transform.position, transform.position) < 15f)
            {
                local.JumpToFearLevel(0.4f);
            }
        }

        /// <summary>Le trait : visuel pour tous, dégât pour la seule cible.</summary>
        public void OnFireLocal(int player, Vector3 aim)
        {
            if (isEnemyDead) return;

            var all = StartOfRound.Instance.allPlayerScripts;
            var target = player >= 0 && player < all.Length ? all[player] : null;
            // A dead or uncontrolled target falls back to the sent aim point.
            if (target != null && (target.isPlayerDead || !target.isPlayerControlled)) target = null;

            var muzzle = model != null ? model.Muzzle.position
                                       : transform.position + Vector3.up * 1f + transform.forward * 0.8f;
            // vers le joueur visé où qu'il soit désormais, mais pas au travers d'un mur
            var tgt = target != null ? target.transform.position + Vector3.up * 1.1f : aim;
            var dir = (tgt - muzzle).normalized;
            // The ray goes up to 80 units against walls and ignores triggers. The beam ends at the
            // first hit or 80 units out.
            bool blocked = Physics.Raycast(muzzle, dir, out var hitInfo, 80f, Mask, QueryTriggerInteraction.Ignore);
            var end = blocked ? hitInfo.point : muzzle + dir * 80f;
            // This tests whether the beam reaches at least as far as the target point, within
            // 0.05. For a target 10 units away, a wall at 6 gives 6.05 < 10 and misses, while no
            // wall gives an end at 80 and hits.
            bool onTarget = Vector3.Distance(muzzle, end) + 0.05f >= Vector3.Distance(muzzle, tgt);

            // The beam, the Fired event and the zap happen wherever this runs, whether or not
            // anyone is hit.
            DalekBeam.Spawn(muzzle, end);
            Fired?.Invoke(this);
            creatureVoice.PlayOneShot(DalekSounds.Zap, 1f);
            WalkieTalkie.TransmitOneShotAudio(creatureVoice, DalekSounds.Zap, 0.6f);

            var local = LocalPlayer;
            // Damage is applied only where the local player is the target.
            if (local == null || target != local) return;

            // ni le trait ni la ligne de vue ne l'atteignent : raté
            bool seen = !Physics.Linecast(muzzle, local.gameplayCamera.transform.position, Mask,
                                          QueryTriggerInteraction.Ignore);
            // The hit counts if the beam reached the target point or the muzzle has a clear line
            // to the camera.
            if (!onTarget && !seen) return;

            if (Plugin.DebugLogs.Value) Plugin.Log.LogInfo($"[Dalek] {local.playerUsername} est touché");

            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            // Damage is a fixed 20 while AutoTestDriver.Active, and the configured Damage
            // otherwise.
            int dmg = AutoTestDriver.Active ? 20 : Plugin.Damage.Value;
            // Knockback follows the beam direction at 15, plus 4 upward.
            local.DamagePlayer(dmg, true, true, CauseOfDeath.Blast, 0, false, dir * 15f + Vector3.up * 4f);
        }

        // ======================================================================== anim

        public override void Update()
        {
            base.Update();
            if (model == null) return;
            float dt = Time.deltaTime;

            // A dead Dalek eases its parts into a slumped pose. Returning early also keeps the hum
            // check below from restarting the sound stopped in KillEnemy.
            if (isEnemyDead)
            {
                model.EyeStalk.localRotation = Quaternion.Slerp(model.EyeStalk.localRotation, Quaternion.Euler(35, 0, 0), dt * 2f);
                model.Gun.localRotation = Quaternion.Slerp(model.Gun.localRotation, Quaternion.Euler(40, 10, 0), dt * 2f);
                model.Plunger.localRotation = Quaternion.Slerp(model.Plunger.localRotation, Quaternion.Euler(50, -10, 0), dt * 2f);
                model.Dome.localRotation = Quaternion.Slerp(model.Dome.localRotation, Quaternion.Euler(18, 0, 8), dt * 1.5f);
                return;
            }

            int s = currentBehaviourStateIndex;
            var target = targetPlayer;
            // Tracking means Exterminate or Recover with a living target.
            bool tracking = (s == Exterminate || s == Recover)
                            && target != null && !target.isPlayerDead;

            // il tourne le corps vers sa cible (propriétaire seul)
            if (IsOwner && tracking)
            {
                var to = target.transform.position - transform.position;
                to.y = 0f;
                // The body turns at 160° per second on the flat direction, and is skipped within
                // 0.1 units where LookRotation has no direction.
                if (to.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                                                                  Quaternion.LookRotation(to),
                                                                  160f * dt);
            }

            // vitesse réelle → volume et hauteur du hum
            var v = transform.position - lastPos;
            lastPos = transform.position;
            v.y = 0f;
            // The frame displacement over dt gives speed, smoothed by dt × 6. At 2 units per
            // second t01 is 0.5, so the volume heads to 0.375 at most 1 per second, and the pitch
            // becomes 1.025.
            moveSpeed = Mathf.Lerp(moveSpeed, v.magnitude / Mathf.Max(dt, 0.0001f), dt * 6f);
            float t01 = Mathf.Clamp01(moveSpeed / 4f);
            creatureSFX.volume = Mathf.MoveTowards(creatureSFX.volume, 0.15f + t01 * 0.45f, dt);
            creatureSFX.pitch = 0.9f + t01 * 0.25f;
            // A stopped hum is restarted while alive.
            if (!creatureSFX.isPlaying && creatureSFX.clip != null) creatureSFX.Play();

            // la voix fait vibrer la bouche
            float lip = 0f;
            if (creatureVoice.isPlaying)
            {
                creatureVoice.GetOutputData(voiceBuffer, 0);
                float sum = 0f;
                foreach (var x in voiceBuffer) sum += x * x;
                // The RMS of the latest samples is divided by the voice volume, floored at 0.05,
                // so the mouth level does not depend on the volume setting.
                lip = Mathf.Sqrt(sum / voiceBuffer.Length) / Mathf.Max(0.05f, creatureVoice.volume);
            }
            // The level rises at once and falls by 4 per second.
            speakLevel = Mathf.Max(lip, speakLevel - dt * 4f);
            model.SetSpeaking(speakLevel);

            Animate(dt, s, target, tracking);
        }

        private void Animate(float dt, int s, PlayerControllerB t, bool tracking)
        {
            // la tête balaie tant qu'il n'a pas de cible ; sinon elle la fixe
            Quaternion headGoal;
            if (tracking)
            {
                var to = t.gameplayCamera.transform.position - model.Head.position;
                to.y = 0f;
                headGoal = to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : transform.rotation;
            }
            else
            {
                // Without a target the head sweeps ±40° at a faster rate during a Hunt, and ±60°
                // slowly otherwise.
                float yawOff = s == Hunt
                    ? Mathf.Sin(Time.time * 2.2f + scanPhase) * 40f
                    : Mathf.Sin(Time.time * 0.7f + scanPhase) * 60f;
                headGoal = transform.rotation * Quaternion.Euler(0f, yawOff, 0f);
            }
            // The head turns at 300° per second toward a target and at 70° per second while
            // sweeping.
            model.Head.rotation = Quaternion.RotateTowards(model.Head.rotation, headGoal,
                                                           (tracking ? 300f : 70f) * dt);

            // œil qui frémit ; en visée il suit la cible et le canon la met en joue
            float stalk = Mathf.Sin(Time.time * 0.9f + scanPhase) * 6f;
            Quaternion gunGoal = Quaternion.Euler(8f, 0f, 0f);
            if (tracking)
            {
                var to = t.gameplayCamera.transform.position - model.EyeStalk.position;
                // A target above the eye gives a negative X angle, which tilts the stalk up,
                // clamped to ±35°.
                float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
                stalk = Mathf.Clamp(pitch, -35f, 35f);

                // le canon vise le corps de la cible
                var aim = t.transform.position + Vector3.up * 1.1f - model.Gun.position;
                // The aim is measured in Root's local frame so yaw and pitch are relative to the
                // body. They are clamped to ±50° and ±45°.
                var localAim = model.Root.InverseTransformDirection(aim);
                float yaw = Mathf.Clamp(Mathf.Atan2(localAim.x, localAim.z) * Mathf.Rad2Deg, -50f, 50f);
                pitch = Mathf.Clamp(-Mathf.Atan2(localAim.y, new Vector2(localAim.x, localAim.z).magnitude) * Mathf.Rad2Deg,
                                    -45f, 45f);
                gunGoal = Quaternion.Euler(pitch, yaw, 0f);
            }
            model.EyeStalk.localRotation = Quaternion.Slerp(model.EyeStalk.localRotation,
                                                            Quaternion.Euler(stalk, 0, 0), dt * 8f);
            // The gun moves faster while tracking.
            model.Gun.localRotation = Quaternion.Slerp(model.Gun.localRotation, gunGoal, dt * (tracking ? 10f : 3f));

            // la ventouse oscille doucement
            float bob = Mathf.Sin(Time.time * 1.3f + scanPhase) * 6f;
            model.Plunger.localRotation = Quaternion.Slerp(model.Plunger.localRotation,
                                                           Quaternion.Euler(10f + bob, -6f + bob * 0.5f, 0), dt * 3f);

            if (flinch > 0f)
            {
                flinch -= dt;
                // For 0.3 s after a hit, the body jitters by up to 0.03 units each frame, then
                // snaps back to zero.
                model.Root.localPosition = UnityEngine.Random.insideUnitSphere * 0.03f;
            }
            else model.Root.localPosition = Vector3.zero;
        }
    }
}
