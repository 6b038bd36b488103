/*
 * Registers a custom stage scene, loaded from an asset bundle beside the plugin, as a possible
 * first stage whose definition is cloned from the native foggyswamp SceneDef. Whenever that scene
 * loads, HighriseWorld builds it. With -highrise-test the same plugin becomes an automated
 * harness: it keeps user profiles in memory only, runs a geometry or gameplay suite once the game
 * has loaded, reports each result through Check, and quits with exit code 0 or 2. The gameplay
 * suite hosts an isolated server, starts a run, bootstraps a Commando player, and walks native
 * movement routes. It then tests landmarks, fall recovery, the three native bosses, a sped-up
 * teleporter charge and the stage exit. Static fields carry the logger, folder, definition and
 * test flags, so static helpers and other classes can read them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using Newtonsoft.Json;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace MW2Highrise
{
    /// <summary>
    /// BepInEx loads this class as the plugin; the two hard dependencies provide the
    /// StageRegistration and LanguageAPI calls made in Awake, so the plugin does not load without
    /// them.
    /// </summary>
    [BepInPlugin("local.mw2highrise", "MW2 Highrise", "0.4.1")]
    [BepInDependency("com.bepis.r2api.stages", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Must equal a scene file name inside the bundle, or Awake throws; SceneLoaded, the
        /// SceneDef names and the stage checks all compare against this string.
        /// </summary>
        internal const string SceneName = "mw2highrise";
        /// <summary>
        /// Assigned to NetworkManager.networkPort in PrepareIsolatedTestHost, before the "host 0"
        /// command starts a test server.
        /// </summary>
        private const int IsolatedTestPort = 17777;
        /// <summary>
        /// Added to every spawn request seed and incremented on each attempt, so repeated attempts
        /// for the same card, and later cards, draw from different random streams.
        /// </summary>
        private int cardsTestSeed;
        /// <summary>
        /// Static so the static hooks and helpers below can log without a plugin instance.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Directory of the plugin assembly; the scene bundle, the optional preview.png and the
        /// survivor route JSON report are all resolved against it.
        /// </summary>
        internal static string Folder;
        /// <summary>
        /// Cloned SceneDef for this stage; it is registered for progression, matched by reference
        /// in CountScene and passed to Run.AdvanceStage.
        /// </summary>
        internal static SceneDef Definition;
        /// <summary>
        /// True only when the process was started with -highrise-test; every test-only path in this
        /// class checks it first.
        /// </summary>
        internal static bool Testing;
        /// <summary>
        /// Selects TestGameplay rather than TestGeometry when the test starts, and gates the boss
        /// roster and player bootstrap coroutines.
        /// </summary>
        internal static bool GameplayTest;
        internal static bool CachedNavigationTest;
        /// <summary>
        /// Holds the bundle loaded in Awake; its scene named SceneName is what
        /// SceneManager.LoadSceneAsync loads in TestGeometry.
        /// </summary>
        private AssetBundle bundle;
        // Configurable by player preference, but players must still all have the mod.
        private bool naturalSelection;
        /// <summary>
        /// Static so the save hooks are added only once per process, even if a second plugin
        /// instance runs Awake.
        /// </summary>
        private static bool testIsolationInstalled;
        /// <summary>
        /// Counts suppressed SaveSystem.Save calls; only the first three are logged, to keep
        /// repeated saves from flooding the log.
        /// </summary>
        private static int suppressedProfileSaveCalls;
        /// <summary>
        /// Counts suppressed queued disk writes; each one is logged with the running total.
        /// </summary>
        private static int suppressedProfileDiskWrites;
        // Test accounts are kept only in memory; their save calls return
        // immediately so a test run never writes a profile to disk.
        private static readonly HashSet<UserProfile> isolatedTestProfiles =
            new HashSet<UserProfile>();

        /// <summary>
        /// Set when a test coroutine starts, so a later onLoad callback does not start a second
        /// suite in the same process.
        /// </summary>
        private bool testStarted;
        /// <summary>
        /// Set by any failing Check and by construction or selection failures; the suites quit with
        /// code 2 when it is set and 0 otherwise.
        /// </summary>
        private bool testFailed;
        /// <summary>
        /// Realtime at which Update logs the next heartbeat; it starts at zero, so the first test
        /// frame logs one at once, and then one every 15 seconds.
        /// </summary>
        private float nextHeartbeat;

        /// <summary>
        /// Runs TestBossRosterCore by calling MoveNext inside a try/catch. C# does not allow yield
        /// return inside a try block that has a catch clause, so each step is taken in the try and
        /// its result is yielded outside it.
        /// </summary>
        private IEnumerator TestBossRoster(
            HighriseWorld world,
            CharacterBody player)
        {
            // Outside a gameplay test run the coroutine ends at once, without checks.
            if (!Testing || !GameplayTest) yield break;
            // Drive the core suite by hand so an exception inside it is
            // reported as a failed check instead of ending this coroutine.
            IEnumerator enumerator = TestBossRosterCore(world, player);
            // The finally disposes the inner iterator, so its own finally blocks, which restore
            // directors, time scale and the player, run even if this coroutine is stopped or
            // leaves the loop early.
            try
            {
                while (true)
                {
                    bool moved = false;
                    object current = null;
                    string error = null;
                    try
                    {
                        // One MoveNext runs the inner suite up to its next yield; Current is read
                        // only when it actually moved.
                        moved = enumerator.MoveNext();
                        if (moved) current = enumerator.Current;
                    }
                    catch (Exception exception)
                    {
                        error = exception.ToString();
                    }
                    // An exception from MoveNext has already unwound the inner iterator's finally
                    // blocks, so the suite ends after this single failed check.
                    if (error != null)
                    {
                        Check("native boss roster suite exception", false,
                            error);
                        break;
                    }
                    if (!moved) break;
                    // Forwards the inner yield value, such as a WaitForSecondsRealtime, so Unity
                    // applies the same wait it would have applied to the inner coroutine.
                    yield return current;
                }
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Checks the server, world and player prerequisites and confirms the boss cards include
        /// the three expected bodies. It then pauses every CombatDirector and runs
        /// TestNativeBossCard for each card in turn, wrapped so one card's exception does not stop
        /// the others. The local Cleanup puts directors, time scale and the player back however the
        /// suite ends.
        /// </summary>
        private IEnumerator TestBossRosterCore(
            HighriseWorld world, CharacterBody player)
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            Navigation.Result ground = world ? world.GroundResult : null;
            // The three ground arrays are indexed in parallel by BossTestNearestSection and
            // BossTestPlayerPoint, so their lengths must match before either helper runs.
            bool prerequisites = NetworkServer.active && world && world.Ready
                && player && player.healthComponent
                && player.healthComponent.alive && tp
                && DirectorCore.instance && ground != null
                && ground.positions != null && ground.sectionIds != null
                && ground.forbidden != null
                && ground.positions.Count == ground.sectionIds.Length
                && ground.positions.Count == ground.forbidden.Length;
            // The teleporter position appears in the evidence only when it exists; a missing
            // teleporter is logged as "missing".
            Check("native boss roster prerequisites", prerequisites,
                "server=" + NetworkServer.active + " teleporter=" +
                (tp ? tp.transform.position.ToString() : "missing"));
            if (!prerequisites)
            {
                yield break;
            }

            // Copied so the specimen loop iterates a fixed list, even if the world's card
            // collection changes while coroutines yield.
            var cards = new List<CharacterSpawnCard>(world.BossCards);
            string[] expected = { "VagrantBody", "TitanBody",
                "BeetleQueen2Body" };
            // Each expected body is searched for separately. A card matches when its prefab's
            // CharacterMaster points at a body prefab of that exact name; extra cards are allowed,
            // and a missing body fails only its own check while the suite continues.
            foreach (string body in expected)
            {
                bool found = false;
                foreach (CharacterSpawnCard card in cards)
                {
                    CharacterMaster prefab = card && card.prefab
                        ? card.prefab.GetComponent<CharacterMaster>() : null;
                    if (prefab && prefab.bodyPrefab
                        && prefab.bodyPrefab.name == body) found = true;
                }
                Check("native boss roster includes " + body, found,
                    "cards=" + cards.Count);
            }

            // Remember the player, time scale and director states; they are
            // restored when the suite ends, however it ends.
            Vector3 originalPlayer = player.footPosition;
            // Without a character motor there is no velocity to restore, so zero is stored and not
            // applied later.
            Vector3 originalVelocity = player.characterMotor
                ? player.characterMotor.velocity : Vector3.zero;
            float originalTimeScale = Time.timeScale;
            // Every active CombatDirector found now is disabled for the suite, so director waves
            // do not add monsters while one specimen at a time is observed.
            var directors = FindObjectsOfType<CombatDirector>();
            bool[] directorStates = new bool[directors.Length];
            // Section of the Human-walkable ground node nearest the teleporter; -1 when no node
            // allows the Human hull, which stops the suite at the check below.
            int occupiedSection = BossTestNearestSection(world,
                tp.transform.position);
            // Each director's enabled flag is saved at the same index before being turned off, so
            // Cleanup can restore every director to its own prior state.
            for (int index = 0; index < directors.Length; index++)
            {
                directorStates[index] = directors[index].enabled;
                directors[index].enabled = false;
            }
            try
            {
                // The settle and watch windows are measured in real time, so the game runs at
                // normal speed for the duration of each specimen's observation.
                Time.timeScale = 1f;
                Check("native boss roster teleporter occupied section",
                    occupiedSection >= 0,
                    "section=" + occupiedSection + " temporaryWavePause=True nativeCardAndAIUnchanged=True");
                // This yield break sits inside the try, so the finally still calls Cleanup before
                // the coroutine ends.
                if (occupiedSection < 0)
                {
                    yield break;
                }

                // Cards run one after another in list order; each specimen removes its own spawned
                // monsters in its finally block before the next card spawns.
                foreach (CharacterSpawnCard card in cards)
                {
                    IEnumerator specimen = TestNativeBossCard(world, player, tp,
                        occupiedSection, card);
                    try
                    {
                        while (true)
                        {
                            bool moved = false;
                            object current = null;
                            string error = null;
                            try
                            {
                                moved = specimen.MoveNext();
                                if (moved) current = specimen.Current;
                            }
                            catch (Exception exception)
                            {
                                error = exception.ToString();
                            }
                            if (error != null)
                            {
                                // The failing card's name is attached to the exception text, and
                                // the loop moves on to the next card instead of ending the suite.
                                Check("native boss roster specimen exception", false,
                                    "card=" + (card ? card.name : "missing") +
                                    " " + error);
                                break;
                            }
                            if (!moved) break;
                            yield return current;
                        }
                    }
                    finally
                    {
                        (specimen as IDisposable)?.Dispose();
                    }
                }
            }
            finally
            {
                // Cleanup runs on normal completion, on the yield break above and when the
                // enumerator is disposed by the wrapper.
                Cleanup();
            }

            // Local function so it can read the captured directors, saved states, original time
            // scale and player position.
            void Cleanup()
            {
                // A director destroyed during the suite is skipped; every remaining one gets back
                // the enabled value saved at its index.
                for (int index = 0; index < directors.Length; index++)
                    if (directors[index]) directors[index].enabled = directorStates[index];
                Time.timeScale = originalTimeScale;
                if (player)
                {
                    // The player is returned to the foot position recorded before the suite, and
                    // velocity is restored only when a motor exists.
                    TeleportHelper.TeleportBody(player, originalPlayer);
                    if (player.characterMotor)
                        player.characterMotor.velocity = originalVelocity;
                }
            }
        }

        /// <summary>
        /// Spawns one boss card through DirectorCore at the teleporter and checks the spawned body
        /// against the catalog and the placement against the navigation graph. It then confirms
        /// that native damage lands and watches the unmodified AI for up to 24 seconds for an
        /// attack on the player. Callbacks and On hooks gather evidence, and the cleanup lambda
        /// removes all of them in the finally block.
        /// </summary>
        private IEnumerator TestNativeBossCard(
            HighriseWorld world,
            CharacterBody player,
            TeleporterInteraction tp,
            int section,
            CharacterSpawnCard card)
        {
            // Real seconds given to native targeting and animation before the player is moved to a
            // vantage point.
            const float settleSeconds = 4.5f;
            // Upper limit in real seconds for the attack watch loop; the loop leaves earlier as
            // soon as an attack is proven.
            const float watchSeconds = 24f;
            string cardName = card ? card.name : "missing-card";
            // Snapshot of every master that existed before the spawn. Cleanup destroys only
            // monster-team masters missing from it, and the summon callback ignores masters
            // already in it.
            var baseline = new HashSet<CharacterMaster>(
                CharacterMaster.readOnlyInstancesList);
            var summons = new List<BossTestSummon>();
            CharacterMaster spawnedMaster = null;
            CharacterBody body = null;
            // The callback and hook fields stay null until installed, so cleanup removes only what
            // was actually added, even when the specimen ends early.
            Action<GenericSkill> skillCallback = null;
            Action<SpawnCard.SpawnResult> spawnCallback = null;
            On.RoR2.HealthComponent.hook_TakeDamage damageHook = null;
            On.RoR2.Projectile.ProjectileManager.hook_FireProjectile_FireProjectileInfo projectileHook = null;
            Vector3 nativePosition = Vector3.zero;
            bool spawnReported = false;
            bool queen = false;
            bool summonSkill = false;
            bool nativeCombatSkill = false;
            bool fireAttackState = false;
            int skillCount = 0;
            int attemptedHits = 0;
            int nativeProjectiles = 0;
            RoR2.CharacterAI.BaseAI[] ais = null;
            HashSet<string> bossSkills = new HashSet<string>();
            HashSet<string> projectileNames = new HashSet<string>();
            // Unsubscribes the boss and summon skill observers and both On hooks. It then destroys
            // each monster-team master created since the baseline, together with its body, which
            // covers the specimen, its summons and any other monster spawned meanwhile.
            Action cleanup = () =>
            {
                if (body && skillCallback != null)
                    body.onSkillActivatedServer -= skillCallback;
                if (spawnCallback != null)
                    SpawnCard.onSpawnedServerGlobal -= spawnCallback;
                foreach (BossTestSummon observed in summons)
                {
                    if (observed.body && observed.skillObserver != null)
                        observed.body.onSkillActivatedServer -=
                            observed.skillObserver;
                }
                if (damageHook != null) On.RoR2.HealthComponent.TakeDamage -= damageHook;
                if (projectileHook != null)
                    On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= projectileHook;
                int removedLocal = 0;
                // Iterates a copy of the live master list, so destroying masters cannot change the
                // collection being enumerated.
                foreach (CharacterMaster existing in new List<CharacterMaster>(
                    CharacterMaster.readOnlyInstancesList))
                {
                    if (!existing || baseline.Contains(existing)
                        || existing.teamIndex != TeamIndex.Monster)
                        continue;
                    CharacterBody summonedBody = existing.GetBody();
                    if (summonedBody) NetworkServer.Destroy(
                        summonedBody.gameObject);
                    NetworkServer.Destroy(existing.gameObject);
                    removedLocal++;
                }
                Log.LogInfo("HIGHRISE TEST native boss roster cleanup card="
                    + cardName
                    + " removedTestMasters=" + removedLocal
                    + " existingActorsPreserved=True");
            };

            try
            {
                // Each early exit below records a failed check and then relies on the finally
                // block to run cleanup.
                if (!card || !player || !tp)
                {
                    Check("native boss roster spawn " + cardName, false,
                        "missing native card/player/teleporter");
                    yield break;
                }

                // With no boss yet, BossTestPlayerPoint scores candidates only by closeness to the
                // teleporter.
                if (!BossTestPlayerPoint(world, player, section,
                    tp.transform.position, null, out Vector3 pointBeforeSpawn))
                {
                    Check("native boss roster player placement " + cardName,
                        false, "no clear Human node on TP section=" + section);
                    yield break;
                }
                // Put the player on a known clear point before the boss
                // exists; the boss itself is never relocated.
                TeleportHelper.TeleportBody(player,
                    pointBeforeSpawn + Vector3.up * 0.25f);
                if (player.characterMotor) player.characterMotor.velocity = Vector3.zero;
                // Short real wait so the teleported body settles before the director places the
                // boss.
                yield return new WaitForSecondsRealtime(0.25f);

                // Native director placement around the teleporter within a
                // 25..40m band.
                nativePosition = Vector3.zero;
                spawnReported = false;
                GameObject created = null;
                int attempts = 0;
                // Up to three attempts; the loop stops as soon as TrySpawnObject returns an
                // object, and attempts counts the tries made for the evidence line.
                for (int attempt = 0; attempt < 3 && !created; attempt++)
                {
                    attempts++;
                    var placement = new DirectorPlacementRule
                    {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        spawnOnTarget = tp.transform,
                        minDistance = 25f,
                        maxDistance = 40f,
                        preventOverhead = true
                    };
                    // The seed combines a constant, the attempt index, the card's graph type times
                    // 97 and the running counter; with attempt 1, graph value 1 and counter 4 it
                    // is 1212761928 + 1 + 97 + 4 = 1212762030.
                    var request = new DirectorSpawnRequest(card, placement,
                        new Xoroshiro128Plus((ulong)(1212761928 + attempt
                            + (int)card.nodeGraphType * 97
                            + cardsTestSeed++)))
                    {
                        // The monster team is forced, and the team member limit is ignored so a
                        // full monster team cannot refuse the spawn.
                        teamIndexOverride = TeamIndex.Monster,
                        ignoreTeamMemberLimit = true,
                        onSpawnedServer = spawnResult =>
                        {
                            spawnReported = spawnResult.success;
                            nativePosition = spawnResult.position;
                        }
                    };
                    created = DirectorCore.instance.TrySpawnObject(request);
                    // A failed attempt waits 0.2 real seconds before trying again; a success skips
                    // the wait.
                    if (!created) yield return new WaitForSecondsRealtime(0.2f);
                }
                spawnedMaster = created ? created.GetComponent<CharacterMaster>() : null;
                // The spawn passes only when the created object has a CharacterMaster and the
                // director's callback reported success.
                Check("native boss roster spawn " + cardName,
                    spawnedMaster && spawnReported,
                    "attempts=" + attempts
                    + " mode=Approximate range=25..40 preventOverhead=True nativePosition="
                    + nativePosition
                    + " manualInstantiation=False");
                if (!spawnedMaster) yield break;

                // The body can appear frames after the master, so GetBody is polled each frame for
                // up to five real seconds.
                float readyDeadline = Time.realtimeSinceStartup + 5f;
                while (spawnedMaster && !body
                    && Time.realtimeSinceStartup < readyDeadline)
                {
                    body = spawnedMaster.GetBody();
                    if (!body) yield return null;
                }
                CharacterMaster exactCard = card.prefab.GetComponent<CharacterMaster>();
                // Requires a living body bound to the spawned master, whose body prefab equals
                // both the card's master prefab body and the catalog prefab for its body index,
                // and which is a champion on the monster team.
                bool catalogAssembled = body && body.healthComponent
                    && body.healthComponent.alive
                    && body.master == spawnedMaster && exactCard
                    && spawnedMaster.bodyPrefab == exactCard.bodyPrefab
                    && BodyCatalog.GetBodyPrefab(body.bodyIndex) == exactCard.bodyPrefab
                    && body.isChampion && body.teamComponent
                    && body.teamComponent.teamIndex == TeamIndex.Monster;
                Check("native boss roster catalog body " + cardName, catalogAssembled,
                    "body=" + (body ? body.name : "missing") + " nativePrefab="
                    + (exactCard && exactCard.bodyPrefab
                        ? exactCard.bodyPrefab.name : "missing"));
                if (!catalogAssembled) yield break;

                // Air cards are checked against the air graph; every other graph type is checked
                // against the ground graph.
                Navigation.Result graph =
                    card.nodeGraphType == RoR2.Navigation.MapNodeGroup.GraphType.Air
                    ? world.AirResult : world.GroundResult;
                // Linear search for the node nearest the reported position, by squared distance;
                // node stays -1 when the graph has no positions.
                int node = -1;
                float nodeError = float.PositiveInfinity;
                if (graph != null && graph.positions != null)
                {
                    for (int index = 0; index < graph.positions.Count; index++)
                    {
                        float distance = (graph.positions[index] - nativePosition).sqrMagnitude;
                        if (distance < nodeError)
                        {
                            nodeError = distance;
                            node = index;
                        }
                    }
                }
                // This is the full 3D distance from the teleporter.
                // 0.70710677 is sin 45°, so a rise of up to 0.707 times that distance is allowed.
                // For example, 30 m away allows a rise of about 21.2 m.
                Vector3 fromTp = nativePosition - tp.transform.position;
                float distanceFromTp = fromTp.magnitude;
                // Only ground cards must land in the teleporter's section; other graph types pass
                // this part unconditionally.
                bool sectionMatchesTarget =
                    card.nodeGraphType != RoR2.Navigation.MapNodeGroup.GraphType.Ground
                    || (node >= 0 && world.GroundResult.sectionIds[node] == section);
                // A squared error under 0.0001 means the spawn is within 1 cm of a node. The
                // distance band allows a 0.001 m tolerance on each side; for example, a node 30 m
                // away and 20 m higher passes, because 20 is at most 21.21.
                bool directorAccepted = node >= 0 && nodeError < 0.0001f
                    && world.BossNodeAllowed(card, node)
                    && sectionMatchesTarget
                    && distanceFromTp >= 24.999f
                    && distanceFromTp <= 40.001f
                    && fromTp.y <= distanceFromTp * 0.70710677f + 0.001f;
                Check("native boss roster director node " + cardName, directorAccepted,
                    "node=" + node + " nodeErrorSquared=" + nodeError + " range=" + distanceFromTp
                    + " TPSection=" + section + " occupiedSection=" + sectionMatchesTarget
                    + " graph=" + card.nodeGraphType);

                // Only the queen flag turns on summon tracking, through the skill name check and
                // the spawn callback.
                queen = body.bodyIndex ==
                    BodyCatalog.FindBodyIndex("BeetleQueen2Body");
                // All BaseAI components on the spawned master; the callbacks and watch loop read
                // their current enemy and dominant skill driver.
                ais = spawnedMaster.GetComponents<RoR2.CharacterAI.BaseAI>();
                bool playerTargeted = false, lineOfSight = false;
                string finalDriver = "none";
                var bossStates = new HashSet<string>();

                // Native BaseAI runs untouched. A success requires a real
                // attempted hit, a native projectile at the player, a native
                // combat skill in an attack state, or an attacking summon.
                skillCallback = skill =>
                {
                    skillCount++;
                    if (skill && skill.skillDef)
                    {
                        bossSkills.Add(skill.skillDef.skillName);
                        if (queen && skill.skillDef.skillName ==
                            "SummonEggs") summonSkill = true;
                    }
                    foreach (RoR2.CharacterAI.BaseAI ai in ais)
                    {
                        if (!ai || ai.currentEnemy == null || ai.currentEnemy.characterBody != player)
                            continue;
                        var driver = ai.skillDriverEvaluation.dominantSkillDriver;
                        if (driver && driver.skillSlot != SkillSlot.None)
                            nativeCombatSkill = true;
                    }
                };
                body.onSkillActivatedServer += skillCallback;

                // Summons count only when the boss body itself is the
                // native summoner.
                spawnCallback = result =>
                {
                    if (!queen || !body || !result.success
                        || !result.spawnedInstance || result.spawnRequest == null
                        || result.spawnRequest.summonerBodyObject !=
                            body.gameObject) return;
                    var child = result.spawnedInstance.GetComponent<CharacterMaster>();
                    if (!child || child == spawnedMaster || baseline.Contains(child)
                        || child.teamIndex != TeamIndex.Monster) return;
                    foreach (BossTestSummon existing in summons)
                        if (existing.master == child) return;
                    summons.Add(new BossTestSummon
                    {
                        master = child,
                        cardName = result.spawnRequest.spawnCard
                            ? result.spawnRequest.spawnCard.name : "missing"
                    });
                };
                SpawnCard.onSpawnedServerGlobal += spawnCallback;

                // Counts positive-damage hits on the player from the boss, or from a native summon
                // whose master matches the attacker's. It always calls orig, so damage is still
                // applied as usual.
                damageHook = (orig, victim, info) =>
                {
                    if (player && body && victim == player.healthComponent
                        && info != null && info.damage > 0f)
                    {
                        // Only attacks from the boss body itself count here; other attackers fall
                        // through to the summon match.
                        if (info.attacker == body.gameObject) attemptedHits++;
                        else if (info.attacker)
                        {
                            var attacker = info.attacker.GetComponent<CharacterBody>();
                            foreach (BossTestSummon observed in summons)
                                if (observed.native && attacker &&
                                    attacker.master == observed.master)
                                {
                                    observed.hits++; break;
                                }
                        }
                    }
                    orig(victim, info);
                };
                On.RoR2.HealthComponent.TakeDamage += damageHook;

                // A positive-damage projectile owned by the boss counts once, and only while at
                // least one boss AI is targeting the player. A summon's projectile counts only
                // when that summon currently targets the player. The original FireProjectile
                // always runs afterwards.
                projectileHook = (orig, manager, info) =>
                {
                    if (body && player && info.owner == body.gameObject && info.damage > 0f
                        && info.projectilePrefab)
                    {
                        foreach (RoR2.CharacterAI.BaseAI ai in ais)
                            if (ai && ai.currentEnemy != null &&
                                ai.currentEnemy.characterBody == player)
                            {
                                nativeProjectiles++;
                                projectileNames.Add(info.projectilePrefab.name);
                                break;
                            }
                    }
                    if (player && info.owner && info.damage > 0f
                        && info.projectilePrefab)
                    {
                        foreach (BossTestSummon observed in summons)
                            if (observed.native && observed.body &&
                                info.owner == observed.body.gameObject &&
                                BossTestSummonTargetsPlayer(
                                    observed, player))
                            {
                                observed.projectiles++;
                                break;
                            }
                    }
                    orig(manager, info);
                };
                On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += projectileHook;

                // Give native targeting and animation time to settle, then
                // place the player once at a clear vantage point.
                yield return new WaitForSecondsRealtime(settleSeconds);
                // With the boss present, the vantage point is scored against the boss's aim origin
                // and vision distance.
                bool targetPointFound = BossTestPlayerPoint(world, player,
                    section, tp.transform.position, body, out Vector3 targetPoint);
                if (targetPointFound)
                {
                    TeleportHelper.TeleportBody(player, targetPoint
                        + Vector3.up * 0.25f);
                    if (player.characterMotor)
                        player.characterMotor.velocity = Vector3.zero;
                }
                Log.LogInfo("HIGHRISE TEST native boss combat witness card=" + cardName
                    + " found=" + targetPointFound + " playerPoint=" + targetPoint
                    + " nativeAimOrigin="
                    + (body.inputBank ? body.inputBank.aimOrigin
                        : body.corePosition)
                    + " nativeVisionDistance=" + body.visionDistance
                    + " playerFoot=" + player.footPosition);
                // Checks that the settled boss colliders do not penetrate world geometry; the
                // result is logged but does not stop the specimen.
                bool settled = BossTestCollidersClear(body, out string collider);
                Check("native boss roster settled collider " + cardName, settled, collider);
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    Check("native boss roster specimen alive " + cardName,
                        false, "body lost while settling");
                    yield break;
                }

                // Native HealthComponent.TakeDamage proves the specimen
                // remains receptive.
                float healthBefore = body.healthComponent.combinedHealth;
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = player.gameObject,
                    damage = 10f,
                    damageType = DamageType.Generic,
                    position = body.corePosition,
                    procCoefficient = 0f
                });
                float healthAfter = body.healthComponent
                    ? body.healthComponent.combinedHealth : 0f;
                Check("native boss roster receives damage " + cardName,
                    healthAfter < healthBefore,
                    "before=" + healthBefore + " immediateAfter=" + healthAfter
                    + " nativeTakeDamage=True");

                // The watch loop polls every 0.05 real seconds while the boss and player live and
                // the 24-second deadline has not passed.
                float watchDeadline = Time.realtimeSinceStartup + watchSeconds;
                // If the boss has not attacked after ten seconds, re-place
                // the player once at a fresh clear point.
                float replacementDeadline = Time.realtimeSinceStartup + 10f;
                while (body && body.healthComponent
                    && body.healthComponent.alive && player
                    && Time.realtimeSinceStartup < watchDeadline)
                {
                    // playerTargeted and lineOfSight latch true once seen; finalDriver keeps the
                    // name from the last AI found targeting the player.
                    foreach (RoR2.CharacterAI.BaseAI ai in ais)
                    {
                        if (!ai || ai.currentEnemy == null ||
                            ai.currentEnemy.characterBody != player) continue;
                        playerTargeted = true;
                        lineOfSight |= ai.currentEnemy.hasLoS;
                        var driver = ai.skillDriverEvaluation.dominantSkillDriver;
                        if (driver) finalDriver = driver.customName;
                    }
                    // Every state machine's current state type is collected. Names that start with
                    // the boss families' Fire namespaces, or equal the JellyBarrage state, mark a
                    // native attack state.
                    foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                    {
                        if (!machine || machine.state == null) continue;
                        string stateName = machine.state.GetType().FullName;
                        bossStates.Add(stateName);
                        if (stateName.StartsWith(
                            "EntityStates.VagrantMonster.Fire",
                            StringComparison.Ordinal)
                            || stateName == "EntityStates.VagrantMonster.Weapon.JellyBarrage"
                            || stateName.StartsWith(
                            "EntityStates.TitanMonster.Fire",
                            StringComparison.Ordinal)
                            || stateName.StartsWith(
                            "EntityStates.BeetleQueenMonster.Fire",
                            StringComparison.Ordinal))
                            fireAttackState = true;
                    }
                    BossTestUpdateSummons(summons, player);
                    // A direct hit, a projectile, or a combat skill together with a fire state
                    // counts as a combat attack. For the queen, a native summon attacking also
                    // counts, but only after its SummonEggs skill was seen.
                    bool combatAttack = attemptedHits > 0
                        || nativeProjectiles > 0
                        || (nativeCombatSkill && fireAttackState);
                    bool queenSummon = queen && summonSkill
                        && BossTestSummonsAttacked(summons);
                    if (playerTargeted && (combatAttack || queenSummon))
                        break;
                    // Fires at most once: the deadline becomes infinity, so the player is
                    // re-placed only a single time, and only if a new point is found.
                    if (Time.realtimeSinceStartup >= replacementDeadline)
                    {
                        replacementDeadline = float.PositiveInfinity;
                        if (BossTestPlayerPoint(world, player, section,
                            tp.transform.position, body, out Vector3 waitedPoint))
                        {
                            TeleportHelper.TeleportBody(player,
                                waitedPoint + Vector3.up * 0.25f);
                            if (player.characterMotor)
                                player.characterMotor.velocity = Vector3.zero;
                        }
                    }
                    yield return new WaitForSecondsRealtime(0.05f);
                }

                // Recomputed after the loop, because it may have ended by timeout or by the boss
                // dying rather than by the early break.
                bool combatAttacked = attemptedHits > 0
                    || nativeProjectiles > 0
                    || (nativeCombatSkill && fireAttackState);
                bool summonDamaged = queen && summonSkill
                    && BossTestSummonsAttacked(summons);
                foreach (BossTestSummon observed in summons)
                    Log.LogInfo("HIGHRISE TEST native boss roster summon parent=" + cardName
                        + " card=" + observed.cardName
                        + " body=" + (observed.body ? observed.body.name : "missing")
                        + " nativeCatalogBeetle=" + observed.native
                        + " target=" + observed.targeted + " lineOfSight="
                        + observed.lineOfSight + " offensiveSkillEvents="
                        + observed.combatSkills + " nativeAttackState="
                        + observed.attackState + " attemptedHits="
                        + observed.hits + " projectiles="
                        + observed.projectiles + " skills=["
                        + string.Join(",", observed.skills)
                        + "] states=["
                        + string.Join(",", observed.states)
                        + "] nativeSummonerProvenance=True");
                // The targeting check is separate from the attack check, so the log shows whether
                // the AI never acquired the player or acquired it without attacking.
                Check("native boss roster targets player " + cardName, playerTargeted,
                    "nativeAI=" + ais.Length + " target=" + playerTargeted
                    + " lineOfSight=" + lineOfSight + " lastDriver=" + finalDriver
                    + " verifiedIndirectAttack=" + (attemptedHits > 0 || summonDamaged)
                    + " forcedTarget=False");
                Check("native boss roster attacks player " + cardName,
                    playerTargeted && (combatAttacked || summonDamaged),
                    "nativeSkillEvents=" + skillCount
                    + " combatSkillOnPlayer=" + nativeCombatSkill
                    + " nativeFireState=" + fireAttackState
                    + " actualDamageAttemptsOnInvulnerablePlayer="
                    + attemptedHits
                    + " nativeProjectilesFiredAtPlayer=" + nativeProjectiles
                    + " summonEggsSkillObserved=" + summonSkill
                    + " nativeSummons=" + summons.Count
                    + " verifiedSummonedAttack=" + summonDamaged
                    + " projectilePrefabs=["
                    + string.Join(",", projectileNames)
                    + "] skills=["
                    + string.Join(",", bossSkills)
                    + "] states=["
                    + string.Join(",", bossStates)
                    + "] bossRelocated=False nativeAIUnchanged=True");
            }
            finally
            {
                // Removes hooks and destroys the test monsters on every exit path, including the
                // early yield breaks above.
                cleanup();
            }
            // The pause after cleanup lets the destroyed objects go away before the next card is
            // spawned.
            yield return new WaitForSecondsRealtime(0.25f);
        }

        /// <summary>
        /// Per-summon evidence filled in by the spawn callback, BossTestUpdateSummons and the
        /// hooks. native gates every counter, and skillObserver is kept so cleanup can unsubscribe
        /// it.
        /// </summary>
        private sealed class BossTestSummon
        {
            internal CharacterMaster master;
            internal CharacterBody body;
            internal string cardName;
            internal bool native;
            internal bool targeted;
            internal bool lineOfSight;
            internal bool attackState;
            internal int combatSkills;
            internal int hits;
            internal int projectiles;
            internal Action<GenericSkill> skillObserver;
            internal readonly HashSet<string> skills = new HashSet<string>();
            internal readonly HashSet<string> states = new HashSet<string>();
        }

        /// <summary>
        /// Returns true when any BaseAI on the summon's master targets the player. As a side effect
        /// it latches targeted and ORs in line of sight, so the record keeps the best evidence
        /// seen.
        /// </summary>
        private static bool BossTestSummonTargetsPlayer(
            BossTestSummon child, CharacterBody player)
        {
            bool childTargetsPlayer = false;
            if (!child.native || !child.master || !player) return false;
            foreach (RoR2.CharacterAI.BaseAI ai in
                child.master.GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                if (ai && ai.currentEnemy != null &&
                    ai.currentEnemy.characterBody == player)
                {
                    childTargetsPlayer = true;
                    child.targeted = true;
                    child.lineOfSight |= ai.currentEnemy.hasLoS;
                }
            }
            return childTargetsPlayer;
        }

        /// <summary>
        /// True as soon as any native summon that has targeted the player has a hit, a projectile,
        /// a primary or secondary skill use, or a recognised attack state; an empty list gives
        /// false.
        /// </summary>
        private static bool BossTestSummonsAttacked(
            List<BossTestSummon> summons)
        {
            foreach (BossTestSummon observed in summons)
                if (observed.native && observed.targeted &&
                    (observed.hits > 0 || observed.projectiles > 0
                    || observed.combatSkills > 0
                    || observed.attackState)) return true;
            return false;
        }

        /// <summary>
        /// Runs each watch tick. The first time a summon's body exists, it checks the body against
        /// the body and master catalogs and requires a Beetle or BeetleGuard body on the monster
        /// team. If that holds, it attaches a skill observer; on every tick it then records the
        /// attack states of summons targeting the player.
        /// </summary>
        private static void BossTestUpdateSummons(
            List<BossTestSummon> summons, CharacterBody player)
        {
            foreach (BossTestSummon observed in summons)
            {
                if (!observed.master) continue;
                // The body is resolved only once; a body that fails the native test stays stored
                // with native false, so it is not checked again or observed.
                if (!observed.body)
                {
                    observed.body = observed.master.GetBody();
                    if (!observed.body) continue;
                    GameObject prefab = BodyCatalog.GetBodyPrefab(
                        observed.body.bodyIndex);
                    GameObject masterPrefab = MasterCatalog.GetMasterPrefab(
                        observed.master.masterIndex);
                    CharacterMaster nativePrefab = masterPrefab
                        ? masterPrefab.GetComponent<CharacterMaster>() : null;
                    observed.native = prefab && nativePrefab
                        && nativePrefab.bodyPrefab == prefab
                        && observed.master.bodyPrefab == prefab
                        && (prefab.name == "BeetleBody"
                            || prefab.name == "BeetleGuardBody")
                        && observed.body.teamComponent
                        && observed.body.teamComponent.teamIndex ==
                            TeamIndex.Monster;
                    if (!observed.native) continue;
                    // Counts primary or secondary skill uses only while the summon is targeting
                    // the player; the targeting test runs first so its latches update too.
                    observed.skillObserver = skill =>
                    {
                        if (!BossTestSummonTargetsPlayer(observed, player)
                            || !skill) return;
                        if (skill.skillDef) observed.skills.Add(skill.skillDef.skillName);
                        SkillLocator skills = observed.body
                            ? observed.body.skillLocator : null;
                        if (skills && (skills.primary == skill || skills.secondary == skill))
                            observed.combatSkills++;
                    };
                    observed.body.onSkillActivatedServer += observed.skillObserver;
                }
                if (!BossTestSummonTargetsPlayer(observed, player) ||
                    !observed.body) continue;
                // Summons not targeting the player, or whose body is gone, skip the state scan for
                // this tick.
                foreach (EntityStateMachine machine in
                    observed.body.GetComponents<EntityStateMachine>())
                {
                    if (!machine || machine.state == null) continue;
                    string stateName = machine.state.GetType().FullName;
                    observed.states.Add(stateName);
                    if (stateName == "EntityStates.BeetleMonster.HeadbuttState"
                        || stateName == "EntityStates.BeetleMonster.MeleeState"
                        || stateName == "EntityStates.BeetleGuardMonster.FireSunder"
                        || stateName == "EntityStates.BeetleGuardMonster.GroundSlam")
                        observed.attackState = true;
                }
            }
        }

        /// <summary>
        /// Finds the ground node nearest the position among nodes whose forbidden mask does not
        /// include the Human hull, and returns that node's section id. The result is -1 when no
        /// node qualifies; for an empty graph the loop does not run.
        /// </summary>
        private static int BossTestNearestSection(
            HighriseWorld world, Vector3 position)
        {
            Navigation.Result result = world.GroundResult;
            int best = -1;
            float bestError = float.PositiveInfinity;
            for (int index = 0; index < result.positions.Count; index++)
            {
                if ((result.forbidden[index] & HullMask.Human) != 0)
                    continue;
                float error = (result.positions[index] - position).sqrMagnitude;
                if (error < bestError)
                {
                    bestError = error;
                    best = result.sectionIds[index];
                }
            }
            return best;
        }

        /// <summary>
        /// Picks the best clear standing point in a section near the teleporter. Candidates are the
        /// section's Human-allowed ground nodes plus floor probes on rings 4 m to 20 m out in 2 m
        /// steps, with 24 probes 15 degrees apart, 216 in all. Without a boss the closest candidate
        /// to the teleporter wins. With a boss, a candidate needs an unobstructed view from the
        /// boss aim origin at 8 m to min(80, vision) m and scores by closeness to a preferred
        /// distance. It returns false and a zero point when nothing qualifies.
        /// </summary>
        private static bool BossTestPlayerPoint(HighriseWorld world,
            CharacterBody player, int section, Vector3 tp,
            CharacterBody boss, out Vector3 point)
        {
            // Prefer the cached Human nodes of the teleporter's section, then
            // a bounded ring of real floor probes around the teleporter.
            const float maximumTPDistanceSquared = 20f * 20f;
            const float firstRingRadius = 4f;
            point = Vector3.zero;
            Vector3 bestPoint = Vector3.zero;
            float bestScore = float.PositiveInfinity;
            bool found = false;
            Navigation.Result ground = world.GroundResult;
            // Offset from the feet to the hurt box, or to the core when there is none; distance
            // and line of sight are measured from this raised point, not from the floor.
            Vector3 offset = (player.mainHurtBox
                ? player.mainHurtBox.transform.position
                : player.corePosition) - player.footPosition;
            Vector3 target = boss
                ? (boss.inputBank ? boss.inputBank.aimOrigin
                    : boss.corePosition)
                : tp;
            bool vagrant = boss && boss.bodyIndex ==
                BodyCatalog.FindBodyIndex("VagrantBody");
            // Rejects spots more than 20 m from the teleporter. The Navigation.Clear test runs
            // only for spots that would beat the current best score, so clearance is not tested
            // for worse candidates.
            Action<Vector3> consider = spot =>
            {
                float tpError = (spot - tp).sqrMagnitude;
                if (tpError > maximumTPDistanceSquared) return;
                float distance = Vector3.Distance(spot + offset, target);
                bool viable;
                if (boss)
                {
                    const float minimumDistance = 8f;
                    float maximumDistance = Mathf.Min(80f,
                        boss.visionDistance);
                    viable = distance >= minimumDistance
                        && distance <= maximumDistance
                        && !Physics.Linecast(target,
                        spot + offset + Vector3.up * 0.25f,
                        LayerIndex.world.mask);
                }
                else viable = true;
                if (!viable) return;
                // Vagrant's effective launch chord subtracts both radii.
                float effective = vagrant ? Mathf.Sqrt(Mathf.Max(0f,
                    distance * distance * boss.invCurrentScale
                        * boss.invCurrentScale
                    - player.radius * player.radius
                    - boss.radius * boss.radius)) : distance;
                const float preferredEffectiveDistance = 25f;
                if (vagrant && effective < 20f) return;
                // With a boss the score is the gap to 25 m for the Vagrant or 16 m otherwise, plus
                // a tenth of the teleporter distance; the 29.58 m case above at 10 m from the
                // teleporter scores 4.58 + 1 = 5.58.
                float score = boss
                    ? Mathf.Abs(effective - (vagrant
                        ? preferredEffectiveDistance : 16f))
                        + Mathf.Sqrt(tpError) * 0.1f : tpError;
                if (score >= bestScore || !Navigation.Clear(spot,
                    HullClassification.Human)) return;
                bestScore = score;
                bestPoint = spot;
                found = true;
            };
            // Cached nodes are considered before ring probes; because only a strictly lower score
            // replaces the best, a node keeps its place over a probe with an equal score.
            for (int index = 0; index < ground.positions.Count; index++)
            {
                if (ground.sectionIds[index] != section
                    || (ground.forbidden[index] &
                        HullMask.Human) != 0) continue;
                consider(ground.positions[index]);
            }

            for (float radius = firstRingRadius;
                radius <= 20f; radius += 2f)
            {
                for (int index = 0; index < 24; index++)
                {
                    float angle = index * Mathf.PI / 12f;
                    Vector3 probe = tp + new Vector3(
                        Mathf.Cos(angle) * radius, 0f,
                        Mathf.Sin(angle) * radius);
                    if (!world.SourceFloor(probe, 2f, 5f, 1f, out RaycastHit floor,
                        out _)) continue;
                    // The probe point is lifted 0.13 m above the hit floor, and it is kept only
                    // when its nearest walkable node lies in the requested section.
                    Vector3 candidate = floor.point + Vector3.up * 0.13f;
                    int candidateSection = BossTestNearestSection(
                        world, candidate);
                    if (candidateSection == section)
                        consider(candidate);
                }
            }
            point = bestPoint;
            return found;
        }

        /// <summary>
        /// Tests each enabled, non-trigger collider on the body's root object against world
        /// geometry. An overlap box around its bounds, lifted 0.03 m and padded 0.01 m, finds
        /// nearby colliders, and ComputePenetration at the lifted pose measures depth. Depths above
        /// 0.001 m count. It passes only when at least one collider was checked and none
        /// penetrates.
        /// </summary>
        private static bool BossTestCollidersClear(
            CharacterBody body, out string evidence)
        {
            // Read AABB evidence only; native capsules are never resized.
            evidence = "missing body";
            if (!body) return false;
            // Transforms moved this frame are synced into the physics scene first, so the queries
            // see the boss's current pose.
            Physics.SyncTransforms();
            int active = 0, penetrating = 0;
            float deepest = 0f;
            string deepestName = "none";
            const float floorProbeUpwardSkin = 0.03f;
            foreach (Collider collider in body.GetComponents<Collider>())
            {
                if (!collider || !collider.enabled || collider.isTrigger
                    || !collider.gameObject.activeInHierarchy) continue;
                active++;
                Bounds bounds = collider.bounds;
                // Lift the probe slightly so resting contact with the floor
                // does not count as penetration.
                Vector3 probeUp = Vector3.up * floorProbeUpwardSkin;
                Collider[] overlaps = Physics.OverlapBox(
                    bounds.center + probeUp,
                    bounds.extents + Vector3.one * 0.01f, Quaternion.identity,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                foreach (Collider other in overlaps)
                {
                    if (!Physics.ComputePenetration(collider,
                        collider.transform.position + probeUp,
                        collider.transform.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out _, out float depth) || depth <= 0.001f) continue;
                    penetrating++;
                    if (depth > deepest) { deepest = depth; deepestName = other.name; }
                }
            }
            evidence = "body=" + body.name + " actualRootColliders=" + active
                + " penetrations=" + penetrating + " deepest=" + deepest
                + " obstruction=" + deepestName + " root="
                + body.transform.position
                + " probeFloorSkin=.03"
                + " nativeColliderDimensionsUnchanged=True";
            return active > 0 && penetrating == 0;
        }

        /// <summary>
        /// Order matters: Testing is read before InstallTestIsolation, so the profile guards exist
        /// before the bundle, the SceneDef or any run starts. The bundle is loaded and checked
        /// before the definition that names its scene is built, and registration follows the
        /// definition and its language tokens.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Folder = Path.GetDirectoryName(Info.Location);
            // Command-line flags must match exactly; each flag is tested on its own.
            Testing = Array.IndexOf(Environment.GetCommandLineArgs(), "-highrise-test") >= 0;
            InstallTestIsolation();
            GameplayTest = Array.IndexOf(Environment.GetCommandLineArgs(), "-highrise-gameplay") >= 0;
            CachedNavigationTest = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-highrise-cached-navigation") >= 0;

            bundle = AssetBundle.LoadFromFile(Path.Combine(Folder, "highrise.scene"));
            // A missing bundle or a bundle without the expected scene throws, so the plugin's
            // Awake fails before any hooks or registration are added.
            if (!bundle) throw new Exception("Highrise scene bundle could not be loaded.");
            bool found = false;
            string[] scenes = bundle.GetAllScenePaths();
            // Matching uses the file name without extension, so the scene's folder path inside the
            // bundle does not matter.
            for (int index = 0; index < scenes.Length; index++)
            {
                if (Path.GetFileNameWithoutExtension(scenes[index]) == SceneName) found = true;
            }
            if (!found) throw new Exception("highrise.scene must contain a scene named " + SceneName);

            // Start from the native foggyswamp definition so every field not
            // set below keeps its stock value.
            Definition = UnityEngine.Object.Instantiate(
                Native.Load<SceneDef>("RoR2/Base/foggyswamp/foggyswamp.asset"));
            // The cached and base names come from SceneName, and the clone's scene address is
            // cleared so it no longer points at foggyswamp's scene.
            Definition.cachedName = SceneName;
            Definition.baseSceneNameOverride = SceneName;
            Definition.sceneAddress = null;
            Definition.nameToken = "HIGHRISE_NAME";
            Definition.subtitleToken = "HIGHRISE_SUBTITLE";
            Definition.loreToken = "HIGHRISE_LORE";
            // Stage order 1 together with the stage-2 destination groups makes the run continue
            // into the normal second-stage pools after this stage.
            Definition.stageOrder = 1;
            Definition.sceneType = SceneType.Stage;
            // No required expansion, so the stage is not gated behind an expansion.
            Definition.requiredExpansion = null;
            Definition.destinationsGroup =
                Native.Load<SceneCollection>("RoR2/Base/SceneGroups/sgStage2.asset");
            Definition.loopedDestinationsGroup =
                Native.Load<SceneCollection>("RoR2/Base/SceneGroups/loopSgStage2.asset");
            Definition.isOfflineScene = false;
            Definition.suppressPlayerEntry = false;
            Definition.suppressNpcEntry = false;
            Definition.blockOrbitalSkills = false;
            Definition.hasSafeStart = true;
            Definition.shouldIncludeInLogbook = false;
            Definition.filterOutOfBazaar = false;
            Definition.dioramaPrefab = null;
            Definition.dioramaPrefabAddress = null;
            Definition.portalSelectionMessageString = "HIGHRISE_SEER";
            // When preview.png is absent, the textures and portal material are cleared instead of
            // keeping foggyswamp's. A file that is present but fails to decode leaves those fields
            // as cloned.
            string previewPath = Path.Combine(Folder, "preview.png");
            if (File.Exists(previewPath))
            {
                // The 2x2 texture is a placeholder that LoadImage resizes to the decoded image.
                Texture2D preview = new Texture2D(2, 2);
                if (ImageConversion.LoadImage(preview, File.ReadAllBytes(previewPath)))
                {
                    Definition.previewTexture = preview;
                    Definition.previewTextureReference = null;
                    // The Bazaar Seer portal material is built from the same preview texture.
                    Definition.portalMaterial = R2API.StageRegistration.MakeBazaarSeerMaterial(preview);
                    Definition.portalMaterialReference = null;
                }
            }
            else
            {
                Definition.previewTexture = null;
                Definition.previewTextureReference = null;
                Definition.portalMaterial = null;
                Definition.portalMaterialReference = null;
                // Without a preview there is no Seer portal material, so the
                // stage is kept out of the Bazaar.
                Definition.filterOutOfBazaar = true;
            }

            // Registers the strings behind the tokens set on the definition; the lore token maps
            // to an empty string.
            R2API.LanguageAPI.Add("HIGHRISE_NAME", "MW2 Highrise");
            R2API.LanguageAPI.Add("HIGHRISE_SUBTITLE", "Above the City");
            R2API.LanguageAPI.Add("HIGHRISE_LORE", "");
            R2API.LanguageAPI.Add("HIGHRISE_SEER", "You dream of rooftops above a distant city.");

            // Adds a content pack provider; StageContent.Register is removed again in OnDestroy.
            ContentManager.collectContentPackProviders += StageContent.Register;

            // Config default is true; the value is read once here, and changing it later only
            // takes effect on the next launch.
            naturalSelection = Config.Bind("Stage", "NaturalStageSelection", true,
                "Include MW2 Highrise as a random first stage alongside the native starting stages, including first-stage slots after looping. All players need the map.").Value;
            if (naturalSelection)
                R2API.StageRegistration.RegisterSceneDefToNormalProgression(Definition, 1f, true, true);

            // Paired with SectionSpawns.Disable in OnDestroy.
            SectionSpawns.Enable();
            SceneManager.sceneLoaded += SceneLoaded;
            RoR2Application.onLoad += GameLoaded;
            if (Testing)
            {
                // Hidden automated windows should keep advancing update loops;
                // normal play uses Unity's native foreground behaviour.
                Application.runInBackground = true;
                // Test workers may run without a main camera; skip the
                // end-of-frame wait in this automation process only.
                RoR2Application.CachedCoroutineWaitForEndOfFrame = null;
                // Starts the 420-second watchdog in test runs only; it is not stopped.
                StartCoroutine(TestWatchdog());
            }
            Log.LogInfo("HIGHRISE registered version=0.4.1 scene=" + SceneName
                + " stageOrder=1 nativePools=True nativeMusic=True naturalSelection="
                + naturalSelection + " naturalWeight=1 preLoop=True postLoop=True");
        }

        /// <summary>
        /// Runs each time RoR2Application.onLoad fires. The stage selection check runs in every
        /// process, and a test suite starts only once per process.
        /// </summary>
        private void GameLoaded()
        {
            StartCoroutine(ValidateFirstStageSelection());
            if (Testing && !testStarted) StartCoroutine(
                GameplayTest ? TestGameplay() : TestGeometry());
        }

        /// <summary>
        /// After two frames, counts how often the definition appears in the stage-1, looped
        /// stage-1, stage-2 and looped stage-2 collections and in the classic run's starting group.
        /// Each stage-1 pool and the starting group must hold exactly one entry when natural
        /// selection is on and none when it is off. Stage-2 pools must hold none, and the
        /// destinations must still be the stage-2 groups. A failure is logged as an error and also
        /// fails the test in test runs.
        /// </summary>
        private IEnumerator ValidateFirstStageSelection()
        {
            yield return null;
            yield return null;
            int requestedEntries = naturalSelection ? 1 : 0;
            int firstPool = CountScene(Native.Load<SceneCollection>(
                "RoR2/Base/SceneGroups/sgStage1.asset"));
            int firstLoopPool = CountScene(Native.Load<SceneCollection>(
                "RoR2/Base/SceneGroups/loopSgStage1.asset"));
            int secondPool = CountScene(Native.Load<SceneCollection>(
                "RoR2/Base/SceneGroups/sgStage2.asset"));
            int secondLoopPool = CountScene(Native.Load<SceneCollection>(
                "RoR2/Base/SceneGroups/loopSgStage2.asset"));
            Run run = Native.Load<GameObject>(
                "RoR2/Base/ClassicRun/ClassicRun.prefab")
                .GetComponent<Run>();
            // -1 marks a missing run prefab or starting group, which can never equal the expected
            // 0 or 1.
            int runPool = run && run.startingSceneGroup
                ? CountScene(run.startingSceneGroup) : -1;
            bool valid = Definition.stageOrder == 1
                && firstPool == requestedEntries
                && firstLoopPool == requestedEntries
                && secondPool == 0
                && secondLoopPool == 0
                && runPool == requestedEntries
                && Definition.destinationsGroup == Native.Load<SceneCollection>(
                    "RoR2/Base/SceneGroups/sgStage2.asset")
                && Definition.loopedDestinationsGroup == Native.Load<SceneCollection>(
                    "RoR2/Base/SceneGroups/loopSgStage2.asset");
            string evidence = "passed=" + valid
                + " enabled=" + naturalSelection
                + " stageOrder=" + Definition.stageOrder
                + " firstPoolEntries=" + firstPool
                + " loopFirstPoolEntries=" + firstLoopPool
                + " secondPoolEntries=" + secondPool
                + " loopSecondPoolEntries=" + secondLoopPool
                + " classicStartingPool=" + (run && run.startingSceneGroup
                    ? run.startingSceneGroup.name : "missing")
                + " classicStartingPoolEntries=" + runPool
                + " destinations=" + (Definition.destinationsGroup
                    ? Definition.destinationsGroup.name : "missing")
                + " loopDestinations=" + (Definition.loopedDestinationsGroup
                    ? Definition.loopedDestinationsGroup.name : "missing")
                + " sourcePoolsReplaced=False";
            if (valid)
            {
                Log.LogInfo("HIGHRISE first-stage selection " + evidence);
            }
            else
            {
                Log.LogError("HIGHRISE first-stage selection " + evidence);
                if (Testing) testFailed = true;
            }
        }

        /// <summary>
        /// Counts entries whose SceneDef is this definition by reference; a null collection gives
        /// 0. A duplicate registration yields 2, which fails the expected count of 1.
        /// </summary>
        private static int CountScene(SceneCollection collection)
        {
            int count = 0;
            if (!collection) return count;
            foreach (SceneCollection.SceneEntry entry in collection.sceneEntries)
                if (entry.sceneDef == Definition) count++;
            return count;
        }

        /// <summary>
        /// Only this stage's scene builds the world. A construction exception is logged, and in
        /// test runs it fails the test and starts the delayed failure capture, which then quits.
        /// </summary>
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != SceneName) return;
            try { HighriseWorld.Create(scene); }
            catch (Exception exception)
            {
                Log.LogError("HIGHRISE construction failed: " + exception);
                if (Testing)
                {
                    testFailed = true;
                    StartCoroutine(CaptureFailedScene());
                }
            }
        }

        /// <summary>
        /// Server-only console command that moves the current run straight to this stage; without a
        /// run it throws a ConCommandException, shown to the caller as the message.
        /// </summary>
        [ConCommand(commandName = "highrise_go", flags = ConVarFlags.SenderMustBeServer,
            helpText = "Travel to MW2 Highrise during a run.")]
        private static void Go(ConCommandArgs args)
        {
            if (!Run.instance) throw new ConCommandException("Start a run first.");
            Run.instance.AdvanceStage(Definition);
        }

        /// <summary>
        /// Undoes the scene, load and content provider subscriptions made in Awake.
        /// </summary>
        private void OnDestroy()
        {
            // Cancel cross-scene patches first.
            SectionSpawns.Disable();
            SceneManager.sceneLoaded -= SceneLoaded;
            RoR2Application.onLoad -= GameLoaded;
            ContentManager.collectContentPackProviders -= StageContent.Register;
        }

        /// <summary>
        /// Drives five fixed routes, two window entries, two window exits and a stair climb, with
        /// HighriseTestInput only, and collects a record per route. The local Restore releases the
        /// input and writes highrise-survivor-routes.json with the overall pass flag and all
        /// records, whether or not the routes finish.
        /// </summary>
        internal IEnumerator TestSurvivorRoutes(HighriseWorld world,
            CharacterBody player)
        {
            if (!Testing || !world || !world.Ready || !player
                || !player.characterMotor || !player.inputBank)
            {
                Check("survivor route prerequisites", false,
                    "requires isolated test, ready world and native player motor/input");
                yield break;
            }
            // Reuses an existing input component, so repeated runs do not stack components.
            var input = player.GetComponent<HighriseTestInput>();
            if (!input) input = player.gameObject.AddComponent<HighriseTestInput>();

            // The route contract is native base-survivor movement. Verify the
            // ordinary 7m/s speed before traversal; never patch stats.
            bool ordinarySpeed = Mathf.Abs(player.moveSpeed - 7f) < 0.1f;
            Check("survivor route ordinary speed", ordinarySpeed,
                "nativeMoveSpeed=" + player.moveSpeed
                + " inputMagnitude=1 sprint=False actorStatsUnmodified=True");

            var records = new List<SurvivorRouteEvidence>();
            // All route points are given in layout source coordinates and passed through
            // world.SourcePoint before use.
            Vector3 window0Sill = world.SourcePoint(
                new Vector3(-65.5f, 70.5104f, 161.1f));
            Vector3 window0 = world.SourcePoint(
                new Vector3(-70f, 71.7296f, 161.1f));
            Vector3 window0Return = world.SourcePoint(
                new Vector3(-64.5f, 70.5104f, 161.1f));
            Vector3 window1Sill = world.SourcePoint(
                new Vector3(2f, 70.5104f, 180f));
            Vector3 window1 = world.SourcePoint(
                new Vector3(7f, 71.7296f, 180f));
            Vector3 window1Return = world.SourcePoint(
                new Vector3(0.5f, 70.5104f, 180f));
            Vector3 stairBottom = world.SourcePoint(
                new Vector3(-34.7472f, 67.2592f, 151.1808f));
            Vector3 stairTop = world.SourcePoint(
                new Vector3(-34.7472f, 70.5104f, 144.6784f));
            Vector3 spawnPoint = world.SourcePoint(
                new Vector3(-66.6496f, 71.8312f, 161.1f));
            Vector3 windowCarrier = world.SourcePoint(
                new Vector3(3.2512f, 71.8312f, 180f));
            // Decides whether the exit routes press jump; a world scale of 3 gives 0.3048, which
            // jumps, while 2 gives 0.2032, which walks.
            bool exitJump = world.Layout.worldScale * 0.1016f > 0.3f;

            try
            {
                // Enter and leave each window with ordinary input, then
                // climb the stairs with separate jump presses.
                yield return TestSurvivorRoute(world, player, input, records,
                    "west window enter", window0Sill, window0,
                    spawnPoint, 5f, true, false);
                yield return TestSurvivorRoute(world, player, input, records,
                    "west window exit", window0, window0Return,
                    spawnPoint, 5f, exitJump, false);
                yield return TestSurvivorRoute(world, player, input, records,
                    "east window enter", window1Sill, window1,
                    windowCarrier, 5f, true, false);
                yield return TestSurvivorRoute(world, player, input, records,
                    "east window exit", window1, window1Return,
                    windowCarrier, 5f, exitJump, false);
                yield return TestSurvivorRoute(world, player, input, records,
                    "lower stairs", stairBottom, stairTop,
                    null, 8f, false, true);
            }
            finally
            {
                // Runs after all routes, on an early stop, or when the coroutine is disposed.
                Restore();
            }

            void Restore()
            {
                if (input)
                {
                    input.driveVector = Vector3.zero;
                    input.wantsJump = false;
                }
                // Fewer than five records means the suite stopped early and counts as failed;
                // otherwise each record must have passed.
                bool passed = ordinarySpeed && records.Count == 5;
                foreach (SurvivorRouteEvidence record in records)
                    passed &= record.passed;
                bool anyFeatherWitness = false;
                foreach (SurvivorRouteEvidence record in records)
                    anyFeatherWitness |= record.nativeFeatherWitness;
                string path = Path.Combine(Folder,
                    "highrise-survivor-routes.json");
                // The tolerances written here are the same 0.8 m, 0.5 m and 0.15 s values used by
                // TestSurvivorRoute.
                File.WriteAllText(path, JsonConvert.SerializeObject(new
                {
                    passed, xTolerance = 0.8f,
                    yTolerance = 0.5f, minimumSegmentSeconds = 3f,
                    jumpPulseSeconds = 0.15f,
                    emergencyPortalsUsed = false, journeyMapUsed = true,
                    sprint = false,
                    extraMobilityWitnessUsed = anyFeatherWitness,
                    nativeExtraMobilityWitness = anyFeatherWitness
                        ? "One native Hopoo Feather, isolated test only" : null,
                    exactGrid = true, manualTraversalRecords = records
                }, Formatting.Indented));
            }
        }

        /// <summary>
        /// Adds its record first, so even an early exit leaves evidence. It places the player at an
        /// exact stance on the requested start and drives toward the target with native input,
        /// pressing jump near a window face or on a stair rhythm. A route passes only when the
        /// player is grounded at the target before the deadline. Restore reports the result through
        /// Check.
        /// </summary>
        private IEnumerator TestSurvivorRoute(HighriseWorld world,
            CharacterBody player, HighriseTestInput input,
            List<SurvivorRouteEvidence> records, string route,
            Vector3 requestedStart, Vector3 target,
            Vector3? windowFace, float deadline,
            bool initialJump, bool stairPulses)
        {
            var record = new SurvivorRouteEvidence
            {
                route = route,
                requestedStart = RouteVector(requestedStart),
                target = RouteVector(target),
                windowFace = windowFace.HasValue
                    ? RouteVector(windowFace.Value) : null,
                deadline = deadline
            };
            records.Add(record);
            input.driveVector = Vector3.zero;
            input.wantsJump = false;
            Inventory verificationInventory = null;
            bool featherGiven = false;

            try
            {
                // Both the requested start and target must already be on
                // supported floor; the route is never retargeted.
                bool targetSupported = world.SourceFloor(target, 0.6f, 1.2f,
                    0.2f, out RaycastHit targetFloor, out _)
                    && targetFloor.normal.y >= 0.69f;
                bool startSupported = world.SourceFloor(requestedStart, 0.6f,
                    1.2f, 0.2f, out RaycastHit requestedFloor, out _)
                    && requestedFloor.normal.y >= 0.69f;
                bool nativeMotorEnabled = player && player.characterMotor
                    && player.characterMotor.enabled
                    && player.characterMotor.Motor
                    && player.characterMotor.Motor.enabled;
                record.targetSupported = targetSupported;
                record.startSupported = startSupported;
                record.nativeMotorEnabled = nativeMotorEnabled;
                if (!targetSupported || !startSupported || !nativeMotorEnabled)
                {
                    record.failure = "requested physical start/target floor missing or native motor disabled; no retargeting";
                    yield break;
                }
                // RouteStance keeps the requested X and Z and only searches upward for a clear
                // capsule; failure ends the route.
                if (!RouteStance(requestedStart, requestedFloor, out Vector3 nativeStance))
                {
                    record.failure = "exact requested source floor lacks full native Human capsule stance; no nearest-grid retargeting";
                    yield break;
                }
                Log.LogInfo("HIGHRISE route setup exactXY=True requested="
                    + requestedStart.ToString("F4") + " sourceFloor="
                    + requestedFloor.point.ToString("F4")
                    + " nativeHumanFeet=" + nativeStance.ToString("F4")
                    + " sourceCollider=" + requestedFloor.collider.name);
                TeleportHelper.TeleportBody(player, nativeStance);
                player.characterMotor.velocity = Vector3.zero;
                // After 0.4 real seconds of settling, the body must still be within 0.8 m
                // horizontally and 0.5 m vertically of the requested start.
                yield return new WaitForSecondsRealtime(0.4f);
                record.start = RouteVector(player.footPosition);
                record.moveSpeed = player.moveSpeed;
                record.maxFootHeight = player.footPosition.y;
                if (RouteHorizontal(player.footPosition, requestedStart) > 0.8f
                    || Mathf.Abs(player.footPosition.y - requestedStart.y) > 0.5f)
                {
                    record.failure = "settled exact-XY setup differs from requested route start beyond .8m XZ/.5m Y; no substitute route";
                    yield break;
                }

                // Compare the window sill with native single-jump capability.
                float gravity = Mathf.Abs(Physics.gravity.y);
                float basicJumpApex = gravity > 0.01f
                    ? player.jumpPower * player.jumpPower / (2f * gravity)
                    : 0f;
                // A sill above the ordinary apex is verified with one
                // temporary native Hopoo Feather, removed again afterwards.
                if (initialJump && windowFace.HasValue
                    && windowFace.Value.y - requestedStart.y >
                        basicJumpApex + 0.3f)
                {
                    // The Feather goes into the player's own inventory and is removed in Restore
                    // only when featherGiven was set.
                    verificationInventory = player.inventory;
                    if (!verificationInventory)
                    {
                        record.failure = "extra-mobility window witness has no native inventory";
                        yield break;
                    }
                    verificationInventory.GiveItem(RoR2Content.Items.Feather, 1);
                    featherGiven = true;
                    record.nativeFeatherWitness = true;
                    player.RecalculateStats();
                    Log.LogInfo("HIGHRISE route requires extra mobility route="
                        + route + " sillHeight="
                        + (windowFace.Value.y - requestedStart.y)
                        + " nativeBasicJumpApex=" + basicJumpApex
                        + " nativeItemWitness=HopooFeather countAdded=1"
                        + " testOnly=True productionInventoryModified=False"
                        + " baseJumpPower=" + player.jumpPower);
                }
                float startedAt = Time.realtimeSinceStartup;
                float secondJumpElapsed = -1f;
                bool finalGround = false;
                Vector3 toTarget = target - requestedStart;
                toTarget.y = 0f;
                // Unit horizontal direction from start to target; faceDistance projects the
                // remaining distance to the window face onto it.
                toTarget.Normalize();
                while (player && player.characterMotor
                    && Time.realtimeSinceStartup - startedAt < deadline)
                {
                    float elapsed = Time.realtimeSinceStartup - startedAt;
                    Vector3 foot = player.footPosition;
                    record.maxFootHeight = Mathf.Max(record.maxFootHeight, foot.y);
                    // Positive before the window face, negative after entry.
                    float faceDistance = windowFace.HasValue
                        ? Vector3.Dot(windowFace.Value - foot, toTarget) : 0f;
                    // A jump is observed only after one was requested, when the body is airborne
                    // and rising faster than 2 m/s; only the first launch is recorded.
                    if (record.jumpRequested && !record.jumpObserved
                        && player.characterMotor.velocity.y > 2f
                        && !player.characterMotor.isGrounded)
                    {
                        record.jumpObserved = true;
                        record.jumpLaunch = RouteVector(foot);
                        record.jumpLaunchElapsed = elapsed;
                        record.jumpLaunchFaceDistance = faceDistance;
                        Log.LogInfo("HIGHRISE route native jump observed route="
                            + route + " actualLaunch=" + foot.ToString("F4")
                            + " elapsed=" + elapsed + " faceDistance="
                            + faceDistance + " nativeVerticalVelocity="
                            + player.characterMotor.velocity.y);
                    }
                    // Arrival needs all three: within 0.8 m horizontally, within 0.5 m vertically,
                    // and grounded.
                    if (RouteHorizontal(foot, target) <= 0.8f
                        && Mathf.Abs(foot.y - target.y) <= 0.5f
                        && player.characterMotor.isGrounded)
                    { finalGround = true; break; }

                    Vector3 desired = target - foot;
                    desired.y = 0f;
                    // Input points straight at the target horizontally and drops to zero within
                    // 0.2 m, so the body is not pushed past it.
                    input.driveVector = desired.magnitude > 0.2f
                        ? desired.normalized : Vector3.zero;
                    // Press jump once when grounded within 3m of the window.
                    if (initialJump && windowFace.HasValue
                        && secondJumpElapsed < 0f
                        && faceDistance >= 0f && faceDistance <= 3f
                        && player.characterMotor.isGrounded)
                        secondJumpElapsed = elapsed;
                    bool jumpPulse = secondJumpElapsed >= 0f
                        && elapsed - secondJumpElapsed < 0.15f;
                    // With the Feather, a second press runs from 0.2 to 0.35 s after the first,
                    // giving the air jump a separate input edge.
                    if (record.nativeFeatherWitness
                        && secondJumpElapsed >= 0f
                        && elapsed - secondJumpElapsed >= 0.2f
                        && elapsed - secondJumpElapsed < 0.35f)
                    {
                        jumpPulse = true;
                        record.secondJumpRequested = true;
                    }
                    // Stairs use separate periodic jump presses.
                    if (stairPulses && elapsed >= 4f)
                        jumpPulse = (elapsed - 4f) % 0.8f < 0.1f;
                    // Only the first frame of the first press stores the command position, time
                    // and face distance.
                    if (jumpPulse && !record.jumpRequested)
                    {
                        record.jumpCommand = RouteVector(foot);
                        record.jumpCommandElapsed = elapsed;
                        record.jumpCommandFaceDistance = faceDistance;
                    }
                    input.wantsJump = jumpPulse;
                    record.jumpRequested |= jumpPulse;
                    yield return null;
                }
                record.elapsed = Time.realtimeSinceStartup - startedAt;
                record.passed = finalGround;
                // walkOnly marks a pass reached without any jump press.
                record.walkOnly = finalGround && !record.jumpRequested;
                if (!finalGround)
                    record.failure = "native input traversal did not reach grounded target within deadline";
            }
            finally
            {
                Restore();
            }

            void Restore()
            {
                if (input)
                {
                    input.driveVector = Vector3.zero;
                    input.wantsJump = false;
                }
                // The Feather is removed and stats recalculated before the final position is read,
                // so the test item does not outlast the route.
                if (featherGiven && verificationInventory)
                {
                    verificationInventory.RemoveItem(
                        RoR2Content.Items.Feather.itemIndex, 1);
                    if (player) player.RecalculateStats();
                }
                if (player)
                {
                    record.end = RouteVector(player.footPosition);
                    record.horizontalError = RouteHorizontal(
                        player.footPosition, target);
                    record.heightError = Mathf.Abs(player.footPosition.y - target.y);
                }
                Check("survivor route " + route, record.passed,
                    "requestedStart=" + requestedStart + " settledStart=" + RouteText(record.start)
                    + " target=" + target + " end=" + RouteText(record.end)
                    + " elapsed=" + record.elapsed + " deadline=" + deadline
                    + " XZerror=" + record.horizontalError
                    + " Yerror=" + record.heightError + " jumpRequested="
                    + record.jumpRequested + " jumpUsed=" + record.jumpObserved
                    + " jumpCommand=" + RouteText(record.jumpCommand)
                    + " jumpCommandFaceDistance=" + record.jumpCommandFaceDistance
                    + " actualJumpLaunch=" + RouteText(record.jumpLaunch)
                    + " jumpLaunchFaceDistance=" + record.jumpLaunchFaceDistance
                    + " maxFootHeight=" + record.maxFootHeight
                    + " walkOnly=" + record.walkOnly + " nativeFeatherWitness="
                    + record.nativeFeatherWitness + " secondJumpRequested="
                    + record.secondJumpRequested + " nativeMotorEnabled="
                    + record.nativeMotorEnabled + " startSupported="
                    + record.startSupported + " targetSupported="
                    + record.targetSupported + " failure="
                    + (record.failure ?? "none") + " teleportsDuringSegment=0");
            }
        }

        /// <summary>
        /// Finds a standing position at the exact requested X and Z. The floor hit must be within
        /// 0.04 m of the requested height. Lifts of 0.02 to 0.24 m are tried in 12 steps; each must
        /// leave the Human capsule clear and find support below with normal y at least 0.342. The
        /// feet are then moved onto that support plus 0.02 m, must stay within 0.2401 m of the
        /// floor and the request, and must remain clear. For a 0.04 m lift with support 0.035 m
        /// below, the feet end 0.025 m above the floor.
        /// </summary>
        private static bool RouteStance(Vector3 requested, RaycastHit floor,
            out Vector3 feet)
        {
            HullDef hull = HullDef.Find(HullClassification.Human);
            feet = requested;
            if (Mathf.Abs(floor.point.y - requested.y) > 0.04f) return false;
            for (int step = 1; step <= 12; step++)
            {
                float lift = step * 0.02f;
                Vector3 candidateFeet = new Vector3(requested.x,
                    floor.point.y + lift, requested.z);
                if (!RouteCapsuleClear(candidateFeet, hull)) continue;
                // The lifted capsule must find support directly below it.
                Vector3 p0 = candidateFeet + Vector3.up * hull.radius;
                Vector3 p1 = candidateFeet + Vector3.up
                    * (hull.height - hull.radius);
                if (!Physics.CapsuleCast(p0, p1, hull.radius,
                    Vector3.down, out RaycastHit support,
                    lift + 0.025f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)
                    || support.normal.y < 0.34202015f
                    || float.IsNaN(support.distance)
                    || float.IsInfinity(support.distance)) continue;
                Vector3 centredFeet = candidateFeet
                    - Vector3.up * support.distance + Vector3.up * 0.02f;
                if (centredFeet.y - floor.point.y > 0.2401f
                    || centredFeet.y - requested.y > 0.2401f
                    || !RouteCapsuleClear(centredFeet, hull))
                    continue;
                feet = centredFeet;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests only the world layer and ignores triggers; the capsule runs from the feet to the
        /// hull height.
        /// </summary>
        private static bool RouteCapsuleClear(Vector3 feet, HullDef hull)
        {
            Vector3 p0 = feet + Vector3.up * hull.radius;
            Vector3 p1 = feet + Vector3.up * (hull.height - hull.radius);
            return !Physics.CheckCapsule(p0, p1, hull.radius,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Horizontal distance only; height is compared separately against its own tolerance.
        /// </summary>
        private static float RouteHorizontal(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>
        /// Route points are kept as plain three-element arrays in the records that are serialized
        /// into the JSON report.
        /// </summary>
        private static float[] RouteVector(Vector3 p) { return new float[] { p.x, p.y, p.z }; }

        /// <summary>
        /// A null array means the route ended before that point was recorded.
        /// </summary>
        private static string RouteText(float[] p)
        {
            return p == null ? "not-started"
                : new Vector3(p[0], p[1], p[2]).ToString("F4");
        }

        /// <summary>
        /// Public fields, so JsonConvert writes every value of each route into the report.
        /// </summary>
        private sealed class SurvivorRouteEvidence
        {
            public string route, failure;
            public float[] requestedStart, start, target, end, windowFace,
                jumpCommand, jumpLaunch;
            public bool passed, targetSupported, startSupported, nativeMotorEnabled,
                jumpRequested, jumpObserved, walkOnly, nativeFeatherWitness,
                secondJumpRequested;
            public float elapsed, deadline, moveSpeed, horizontalError, heightError,
                maxFootHeight, jumpCommandElapsed, jumpLaunchElapsed,
                jumpCommandFaceDistance, jumpLaunchFaceDistance;
        }

        // Test runs keep user profiles in memory only: profile saves and
        // queued disk writes are suppressed for the whole test process.
        private void InstallTestIsolation()
        {
            // Does nothing outside tests, and installs the hooks only once per process.
            if (!Testing || testIsolationInstalled) return;
            testIsolationInstalled = true;
            // Save is answered without writing, and queued Steam disk writes are dropped; both
            // hooks pass through to the original when Testing is false.
            On.RoR2.SaveSystem.Save += SuppressTestProfileSave;
            On.RoR2.SaveSystemSteam.WriteToDisk += SuppressTestProfileDiskWrite;
            // Profiles that appear later, through a profile list change, a sign-in or the game
            // load, are sealed as they arrive; the direct call seals any already present.
            SaveSystem.onAvailableUserProfilesChanged += SealTestProfiles;
            LocalUserManager.onUserSignIn += SealTestLocalUser;
            RoR2Application.onLoad += SealTestProfiles;
            SealTestProfiles();
            Log.LogInfo("HIGHRISE TEST isolation profileSaveGuard="
                + "True queuedProfileWriteGuard=True installedBeforeAssetLoads=True"
                + " productionProcessUnchanged=True");
        }

        /// <summary>
        /// Disables saving on the profile and clears any pending save request; the HashSet returns
        /// false for a profile seen before, so each profile is logged once.
        /// </summary>
        private static void SealTestProfile(UserProfile profile)
        {
            if (profile == null) return;
            profile.canSave = false;
            profile.saveRequestPending = false;
            if (isolatedTestProfiles.Add(profile))
                Log.LogInfo("HIGHRISE TEST profile isolated in memory count="
                    + isolatedTestProfiles.Count + " canSave=False saveRequestPending=False"
                    + " diskProfileUnchanged=True");
        }

        private static void SealTestLocalUser(LocalUser localUser)
        {
            if (Testing && localUser != null) SealTestProfile(localUser.userProfile);
        }

        /// <summary>
        /// Seals the save system's current, loaded and logged-in profiles, plus every local user's
        /// profile; a missing save system skips only the first three groups.
        /// </summary>
        private static void SealTestProfiles()
        {
            if (!Testing) return;
            SaveSystem system = PlatformSystems.saveSystem;
            if (system != null)
            {
                SealTestProfile(system.userProfile);
                foreach (UserProfile profile in system.loadedUserProfiles.Values)
                    SealTestProfile(profile);
                foreach (UserProfile profile in system.loggedInProfiles)
                    SealTestProfile(profile);
            }
            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
                if (localUser != null) SealTestProfile(localUser.userProfile);
        }

        /// <summary>
        /// In test runs it seals the profile, counts the call and returns true without calling the
        /// original, so callers see a successful save while nothing is written.
        /// </summary>
        private static bool SuppressTestProfileSave(
            On.RoR2.SaveSystem.orig_Save orig,
            SaveSystem self, UserProfile profile, bool blocking)
        {
            if (!Testing) return orig(self, profile, blocking);
            SealTestProfile(profile);
            suppressedProfileSaveCalls++;
            if (suppressedProfileSaveCalls <= 3)
                Log.LogInfo("HIGHRISE TEST profile save suppressed count="
                    + suppressedProfileSaveCalls + " blocking=" + blocking
                    + " diskWrite=False");
            return true;
        }

        private static void SuppressTestProfileDiskWrite(
            On.RoR2.SaveSystemSteam.orig_WriteToDisk orig,
            SaveSystemSteam self, FileOutput output)
        {
            if (!Testing) { orig(self, output); return; }
            suppressedProfileDiskWrites++;
            Log.LogInfo("HIGHRISE TEST queued profile disk write suppressed count="
                + suppressedProfileDiskWrites + " diskWrite=False");
        }

        /// <summary>
        /// Requires the profile guards and an initialized NetworkManager, and refuses once a server
        /// is already running, because the port only matters before the host starts; each failed
        /// precondition throws.
        /// </summary>
        private void PrepareIsolatedTestHost()
        {
            if (!Testing || !testIsolationInstalled)
                throw new InvalidOperationException(
                    "Native test host requires the test-only profile guards.");
            if (NetworkServer.active)
                throw new InvalidOperationException(
                    "Native test host must configure its isolated port before a server starts.");
            NetworkManager manager = NetworkManager.singleton;
            if (!manager)
                throw new InvalidOperationException("Native test NetworkManager has not initialized.");
            SealTestProfiles();
            manager.networkPort = IsolatedTestPort;
            Log.LogInfo("HIGHRISE TEST isolated host configured port=" + manager.networkPort
                + " expectedHostCommand=host0 expectedDontListen=True localClient=InProcess"
                + " userProductionPortUnchanged=True isolatedProfiles="
                + isolatedTestProfiles.Count);
        }

        /// <summary>
        /// Logs name, result and evidence on one line; any failure marks the whole test as failed,
        /// which sets the exit code.
        /// </summary>
        private void Check(string name, bool passed, string evidence = "")
        {
            Log.LogInfo("HIGHRISE TEST " + name + "=" + passed + " " + evidence);
            if (!passed) testFailed = true;
        }

        /// <summary>
        /// Runs every frame, but only in test runs.
        /// </summary>
        private void Update()
        {
            if (!Testing) return;

            // Test process only: keep skipping the end-of-frame wait.
            RoR2Application.CachedCoroutineWaitForEndOfFrame = null;

            // A paused gameplay test would never progress; restore normal speed.
            if (GameplayTest && Run.instance && Time.timeScale == 0f) Time.timeScale = 1f;

            // Without an initialized sound engine, pending soundbank loads
            // never finish; clear the counter so loading can continue.
            if (!AkSoundEngine.IsInitialized())
            {
                // Looks up a private static field by reflection and sets it only when found, so a
                // missing field leaves loading unchanged.
                FieldInfo pendingLoadsField = typeof(
                    RoR2.WwiseUtils.SoundbankLoader).GetField(
                    "pendingLoads", BindingFlags.Static | BindingFlags.NonPublic);
                if (pendingLoadsField != null) pendingLoadsField.SetValue(null, 0);
            }

            if (Time.realtimeSinceStartup >= nextHeartbeat)
            {
                nextHeartbeat = Time.realtimeSinceStartup + 15f;
                Log.LogInfo("HIGHRISE TEST heartbeat scene="
                    + SceneManager.GetActiveScene().name + " time=" + Time.realtimeSinceStartup);
            }
        }

        /// <summary>
        /// Started from Awake; if the process is still running after 420 real seconds, it logs a
        /// timeout and quits with code 2.
        /// </summary>
        private IEnumerator TestWatchdog()
        {
            // Generous wall-clock cap for the whole automated run.
            yield return new WaitForSecondsRealtime(420f);
            Log.LogError("HIGHRISE TEST timeout=420s"); Application.Quit(2);
        }

        /// <summary>
        /// The waits let the partly built scene finish a frame before CaptureViews renders it; the
        /// process then quits with code 2 whether or not a world was found.
        /// </summary>
        private IEnumerator CaptureFailedScene()
        {
            // Let the partially built scene settle before saving progress renders.
            yield return null;
            yield return new WaitForSecondsRealtime(0.35f);
            yield return null;
            HighriseWorld world = FindObjectOfType<HighriseWorld>();
            if (world && world.Layout != null)
            {
                world.CaptureViews(null);
                Log.LogInfo("HIGHRISE TEST delayed failure progress renders saved; validation remains failed.");
            }
            Application.Quit(2);
        }

        /// <summary>
        /// Loads only the scene, with no run or server, checks that the world is ready, writes the
        /// graph validation and captures views, then quits with 0 or 2.
        /// </summary>
        private IEnumerator TestGeometry()
        {
            testStarted = true;
            yield return new WaitForSecondsRealtime(2f);
            yield return SceneManager.LoadSceneAsync(SceneName);
            yield return new WaitForSecondsRealtime(2f);
            HighriseWorld map = FindObjectOfType<HighriseWorld>();
            Check("geometry ready", map && map.Ready, "");
            if (map && map.Ready)
            {
                Check("physical graph", map.WriteValidation(), "");
                map.CaptureViews(null);
            }
            Log.LogInfo("HIGHRISE TEST completed passed=" + !testFailed);
            Application.Quit(testFailed ? 2 : 0);
        }

        /// <summary>
        /// Hosts a local server on the isolated port, starts a run, moves it to this stage and
        /// waits for native scene population. It then checks the player, graphs, routes, landmarks,
        /// fall recovery, spawns, the boss roster, the teleporter charge and the stage exit. Every
        /// abort quits with code 2; otherwise it quits with 0 or 2 depending on testFailed.
        /// </summary>
        private IEnumerator TestGameplay()
        {
            testStarted = true;
            yield return new WaitForSecondsRealtime(2f);
            PrepareIsolatedTestHost();
            // The isolated port must already be set, since "host 0" starts the server right away.
            RoR2.Console.instance.SubmitCmd(null, "host 0", false);
            yield return new WaitForSecondsRealtime(8f);
            Check("native host", NetworkServer.active, "");
            LogNativePlayerBootstrap("post-host");
            RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);
            yield return new WaitForSecondsRealtime(15f);
            if (!Run.instance) { Check("native run", false, ""); Application.Quit(2); yield break; }

            bool populated = false;
            // Marks population only for a SceneDirector in this stage's scene, ignoring population
            // of other scenes.
            Action<SceneDirector> onPopulated = value =>
            {
                if (value && value.gameObject.scene.name == SceneName)
                {
                    populated = true;
                    Log.LogInfo("HIGHRISE TEST native SceneDirector population completed frame="
                        + Time.frameCount);
                }
            };
            HighriseWorld map = null;
            SceneDirector.onPostPopulateSceneServer += onPopulated;
            try
            {
                // After a fixed 14-second wait and two frames, population is polled for up to 12
                // more seconds; once seen, one extra second is waited.
                Run.instance.AdvanceStage(Definition);
                yield return new WaitForSecondsRealtime(14f);
                yield return null;
                yield return null;
                float deadline = Time.realtimeSinceStartup + 12f;
                while (!populated && Time.realtimeSinceStartup < deadline)
                    yield return new WaitForSecondsRealtime(0.1f);
                if (populated) yield return new WaitForSecondsRealtime(1f);
                map = FindObjectOfType<HighriseWorld>();
            }
            finally
            {
                // The population callback is removed whether or not the wait succeeded.
                SceneDirector.onPostPopulateSceneServer -= onPopulated;
            }
            // Population alone is not enough; the running stage must also be this stage's
            // definition.
            bool settled = populated
                && Stage.instance && Stage.instance.sceneDef
                && Stage.instance.sceneDef.cachedName == SceneName;
            Check("native scene director settled", settled,
                "populationCompleted=" + populated
                + " stage=" + (Stage.instance && Stage.instance.sceneDef
                    ? Stage.instance.sceneDef.cachedName : "missing")
                + " frame=" + Time.frameCount);
            Check("gameplay ready", map && map.Ready
                && SceneManager.GetActiveScene().name == SceneName, "");
            if (!settled || !map || !map.Ready)
            {
                Application.Quit(2);
                yield break;
            }

            // Obtain the native NetworkUser -> master -> Commando body path
            // without writing a profile or patching body assets.
            CharacterBody player = null;
            NetworkUser playerUser = null;
            // The callback fires only when the bootstrap finds a stable body; otherwise player and
            // playerUser stay null and the check below fails.
            yield return BootstrapNativeTestPlayer(map, (user, body) =>
            {
                playerUser = user;
                player = body;
            });
            bool bootstrapReady = playerUser && playerUser.master && player
                && playerUser.master.GetBody() == player
                && player.master == playerUser.master
                && player.isPlayerControlled
                && player.bodyIndex == BodyCatalog.FindBodyIndex("CommandoBody")
                && player.characterMotor && player.modelLocator
                && player.healthComponent && player.healthComponent.alive;
            Check("native player spawned", bootstrapReady,
                "networkUser=" + (playerUser ? playerUser.netId.ToString() : "missing")
                + " master=" + (playerUser && playerUser.master
                    ? playerUser.master.name : "missing")
                + " body=" + (player ? player.name : "missing")
                + " playerControlled=" + (player && player.isPlayerControlled)
                + " nativeCommando=" + (player && player.bodyIndex
                    == BodyCatalog.FindBodyIndex("CommandoBody"))
                + " runtimeOnlyBodySelection=True profileSelectionWritten=False");
            if (!bootstrapReady)
            {
                Application.Quit(2);
                yield break;
            }

            player.gameObject.AddComponent<HighriseTestInput>();

            // Test-only timed invulnerability. No profile, character or body data is modified.
            player.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 400f);

            // StandingPoint turns the layout spawn into a standing position for this body, and the
            // body is dropped 0.25 m above it.
            Vector3 spawn = map.StandingPoint(HighriseLayout.V(map.Layout.spawn), player);
            TeleportHelper.TeleportBody(player,
                spawn + Vector3.up * 0.25f);
            player.characterMotor.velocity = Vector3.zero;

            yield return new WaitForSecondsRealtime(0.5f);

            // The body may be replaced while settling; read it again from
            // the native master and follow the new instance if it changed.
            CharacterBody current = playerUser && playerUser.master
                ? playerUser.master.GetBody() : null;
            // The body is read again from the master after settling; if it changed, the test
            // continues with the new body and gives it new input and invincibility.
            bool playerStable = NativeValidationBodyReady(playerUser, current);
            Check("native player stable after settle",
                playerStable,
                "oldInstance=" + (player ? player.GetInstanceID() : 0)
                + " currentInstance=" + (current ? current.GetInstanceID() : 0));
            if (!playerStable)
            {
                LogNativePlayerBootstrap("lost-before-capture");
                Application.Quit(2);
                yield break;
            }
            if (current != player)
            {
                Log.LogWarning("HIGHRISE TEST reacquired native player after setup replacement; old test input discarded.");
                player = current;
                if (!player.GetComponent<HighriseTestInput>())
                    player.gameObject.AddComponent<HighriseTestInput>();
                player.AddTimedBuff(
                    RoR2Content.Buffs.HiddenInvincibility, 400f);
            }

            // Views are captured with the player present, before the graph validation is written.
            map.CaptureViews(player);
            Check("physical graph", map.WriteValidation(), "");
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                Check("native player rendering", map.NativePlayerRenderReady, "");
            Check("native ground graph", SceneInfo.instance
                && SceneInfo.instance.groundNodes && map.Ground.Count > 0,
                "nodes=" + map.Ground.Count + " links="
                + map.GroundResult.links);
            // Several ground components are accepted only when the layout allows disconnected
            // sections; otherwise the graph must be one component.
            Check("native ground sections supported", map.Layout.allowDisconnectedGroundSections
                || map.GroundResult.components == 1,
                "components=" + map.GroundResult.components + " excluded="
                + map.GroundResult.excluded + " explicitSectionPlacement="
                + map.Layout.allowDisconnectedGroundSections);
            Check("native air graph", SceneInfo.instance
                && SceneInfo.instance.airNodes && map.AirResult.positions.Count > 0,
                "nodes=" + map.AirResult.positions.Count);
            // After the routes, the body must still be the master's live Commando, or the
            // remaining actor checks are skipped.
            yield return TestSurvivorRoutes(map, player);
            // Body loss during the routes is reported, never retargeted.
            if (!NativeValidationBodyReady(playerUser, player))
            {
                Check("native player survives route suite", false,
                    "body destroyed/replaced; aborting stale actor checks");
                LogNativePlayerBootstrap("lost-during-routes");
                Application.Quit(2); yield break;
            }
            // A null landmark array is treated as empty.
            foreach (HighriseLandmark landmark in map.Layout.landmarks ?? new HighriseLandmark[0])
            {
                Vector3 landmarkPoint = map.StandingPoint(
                    HighriseLayout.V(landmark.p), player);
                TeleportHelper.TeleportBody(player,
                    landmarkPoint + Vector3.up * 0.25f);
                player.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSecondsRealtime(0.3f);
                if (!NativeValidationBodyReady(playerUser, player))
                {
                    Check("native player lifetime", false,
                        "lost during landmark " + landmark.name);
                    Application.Quit(2); yield break;
                }
                // Support means world geometry within 2 m below a point 0.3 m above the feet.
                Check("landmark supported " + landmark.name,
                    Physics.Raycast(player.footPosition + Vector3.up * 0.3f,
                        Vector3.down, out RaycastHit landmarkFloor, 2f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore),
                    "foot=" + player.footPosition);
            }

            // Drop the player below the play bounds and verify native
            // fall recovery returns them onto solid ground.
            TeleportHelper.TeleportBody(player, new Vector3(
                spawn.x, map.PlayBounds.min.y - 12f, spawn.z));
            player.characterMotor.velocity = Vector3.zero;
            yield return new WaitForSecondsRealtime(3f);
            if (!NativeValidationBodyReady(playerUser, player))
            {
                Check("native player lifetime", false,
                    "lost during fall recovery");
                Application.Quit(2); yield break;
            }
            Check("fall recovery",
                player.footPosition.y > map.PlayBounds.min.y - 2f
                && Physics.Raycast(player.footPosition + Vector3.up,
                    Vector3.down, out RaycastHit recoveredFloor, 4f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore),
                "foot=" + player.footPosition);
            // Eight more seconds pass before monsters and interactables are counted.
            yield return new WaitForSecondsRealtime(8f);
            if (!NativeValidationBodyReady(playerUser, player))
            {
                Check("native player lifetime", false,
                    "lost before encounter"); Application.Quit(2);
                yield break;
            }

            int monsters = 0;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Monster
                    && body.healthComponent && body.healthComponent.alive) monsters++;
            }
            Check("native monsters spawned", monsters > 0, "count=" + monsters);
            Check("native interactables spawned",
                FindObjectsOfType<PurchaseInteraction>().Length > 0,
                "count=" + FindObjectsOfType<PurchaseInteraction>().Length);
            TeleporterInteraction tp = TeleporterInteraction.instance;
            Check("native teleporter spawned", tp, "");
            if (!tp) { Application.Quit(2); yield break; }
            // The same point finder, without a boss, gives the standing point used for the
            // teleporter checks and re-used during the charge.
            bool targetPointFound = BossTestPlayerPoint(map, player,
                BossTestNearestSection(map, tp.transform.position),
                tp.transform.position, null, out Vector3 playerPoint);
            Check("teleporter player position", targetPointFound,
                "position=" + playerPoint);
            if (!targetPointFound) { Application.Quit(2); yield break; }
            TeleportHelper.TeleportBody(player,
                playerPoint + Vector3.up * 0.3f);
            player.characterMotor.velocity = Vector3.zero;
            Check("teleporter supported", Physics.Raycast(
                tp.transform.position + Vector3.up, Vector3.down,
                out RaycastHit tpGround, 3f, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore),
                "position=" + tp.transform.position);
            // Runs before the teleporter is activated; the roster suite restores directors, time
            // scale and player position when it ends.
            yield return TestBossRoster(map, player);
            tp.OnInteractionBegin(player.GetComponent<Interactor>());
            yield return new WaitForSecondsRealtime(10f);
            if (!NativeValidationBodyReady(playerUser, player))
            {
                Check("native player lifetime", false,
                    "lost during encounter startup");
                Application.Quit(2); yield break;
            }
            bool bossesSpawned = tp.bossGroup
                && tp.bossGroup.combatSquad.memberCount > 0;
            Check("native teleporter bosses", bossesSpawned,
                "count=" + (tp.bossGroup
                    ? tp.bossGroup.combatSquad.memberCount : 0));
            if (bossesSpawned)
            {
                // Only the first boss with a body and health component is hit, then the loop
                // stops.
                foreach (CharacterMaster boss in tp.bossGroup.combatSquad.readOnlyMembersList)
                {
                    CharacterBody body = boss.GetBody();
                    if (!body || !body.healthComponent) continue;
                    float before = body.healthComponent.combinedHealth;
                    body.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = player.gameObject, damage = 10f,
                        damageType = DamageType.Generic, position = body.corePosition,
                        procCoefficient = 0f
                    });
                    Check("native boss receives damage",
                        body.healthComponent.combinedHealth < before,
                        "body=" + body.name + " before=" + before
                        + " after=" + body.healthComponent.combinedHealth);
                    break;
                }
            }

            // Run the charge at 4x speed, keep the player in the zone and
            // clear hostile actors each second.
            int chargeTick = 0, chargeKills = 0;
            // Time scale is set again on every tick. The loop checks charge first, so a charged
            // teleporter stops it without counting; otherwise it runs at most 90 ticks, and after
            // the cap chargeTick reads 91.
            Time.timeScale = 4f;
            while (tp && !tp.isCharged && chargeTick++ < 90)
            {
                Time.timeScale = 4f;
                if (!NativeValidationBodyReady(playerUser, player))
                {
                    Time.timeScale = 1f;
                    Check("native player lifetime", false,
                        "lost during teleporter charge");
                    Application.Quit(2); yield break;
                }
                // The player is returned to the teleporter point whenever they drift more than 4 m
                // away.
                if (Vector3.Distance(player.footPosition, tp.transform.position) > 4f)
                {
                    TeleportHelper.TeleportBody(player,
                        playerPoint + Vector3.up * 0.3f);
                    player.characterMotor.velocity = Vector3.zero;
                }
                // Iterates a copy of the body list, since killing bodies can change the live list;
                // Monster, Void and Lunar bodies that are alive are killed.
                foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
                {
                    if (!body || !body.teamComponent || (body.teamComponent.teamIndex
                        != TeamIndex.Monster && body.teamComponent.teamIndex
                        != TeamIndex.Void && body.teamComponent.teamIndex
                        != TeamIndex.Lunar) || !body.healthComponent
                        || !body.healthComponent.alive) continue;
                    chargeKills++;
                    body.healthComponent.Suicide(null, null, DamageType.Generic);
                }
                if (chargeTick % 10 == 0)
                    Log.LogInfo("HIGHRISE TEST charge=" + tp.chargeFraction
                        + " ticks=" + chargeTick);
                yield return new WaitForSecondsRealtime(1f);
            }
            Time.timeScale = 1f;
            Check("encounter complete charged", tp && tp.isCharged,
                "defeated=" + chargeKills + " ticks=" + chargeTick);

            // A second interaction on the charged teleporter starts the exit, and after 15 seconds
            // the active scene must differ from this stage while a run still exists.
            if (tp && tp.isCharged)
            {
                tp.OnInteractionBegin(player.GetComponent<Interactor>());
                yield return new WaitForSecondsRealtime(15f);
                Check("stage exit", SceneManager.GetActiveScene().name != SceneName
                    && Run.instance, "destination=" + SceneManager.GetActiveScene().name);
            }

            Log.LogInfo("HIGHRISE TEST completed passed=" + !testFailed);
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit(testFailed ? 2 : 0);
        }

        // Test-only: makes sure the host's network user owns a native master
        // with a Commando body, then reports the first body that stays
        // valid for one second.
        private IEnumerator BootstrapNativeTestPlayer(
            HighriseWorld world, Action<NetworkUser, CharacterBody> completed)
        {
            // Outside an isolated gameplay test with an active server run, it only logs an error
            // and ends without calling the callback.
            if (!Testing || !GameplayTest || !NetworkServer.active || !Run.instance)
            {
                Log.LogError("HIGHRISE player bootstrap requires isolated native gameplay test and server run.");
                yield break;
            }
            LogNativePlayerBootstrap("before-bootstrap");
            NetworkUser user = null;

            // Prefer the local network user; otherwise take the first one.
            float userDeadline = Time.realtimeSinceStartup + 12f;
            // For up to 12 seconds it takes the first network user as a fallback, but prefers one
            // with a local user or local player and stops at the first such match.
            while (!user && Time.realtimeSinceStartup < userDeadline)
            {
                foreach (NetworkUser candidate in NetworkUser.readOnlyInstancesList)
                {
                    if (!candidate) continue;
                    if (!user) user = candidate;
                    if (candidate.localUser != null || candidate.isLocalPlayer) { user = candidate; break; }
                }
                if (!user) yield return new WaitForSecondsRealtime(0.25f);
            }
            if (!user) { LogNativePlayerBootstrap("no-network-user-after-12s"); yield break; }

            string addError = null;
            try
            {
                // The reflected field must exist and be a bool; otherwise the
                // MissingFieldException is caught below and ends the bootstrap.
                if (!user.master)
                {
                    // Run.OnUserAdded refuses new participants once the run
                    // is simulating. Open the gate for this call only and
                    // restore the prior value afterwards.
                    var allowNewParticipants = typeof(Run).GetField("allowNewParticipants",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (allowNewParticipants == null || allowNewParticipants.FieldType != typeof(bool))
                        throw new MissingFieldException("Run", "allowNewParticipants");
                    bool priorAllowance = (bool)allowNewParticipants.GetValue(Run.instance);
                    try
                    {
                        allowNewParticipants.SetValue(Run.instance, true);
                        Run.instance.OnUserAdded(user);
                    }
                    finally
                    {
                        // Restored in a finally, so an exception from OnUserAdded cannot leave new
                        // participants allowed.
                        if (Run.instance) allowNewParticipants.SetValue(Run.instance, priorAllowance);
                    }
                    Log.LogInfo("HIGHRISE player bootstrap native Run.OnUserAdded attempted; participant permission restored="
                        + priorAllowance);
                }
            }
            catch (Exception exception) { addError = exception.ToString(); }
            if (addError != null)
            {
                Log.LogError("HIGHRISE player bootstrap master registration failed: " + addError);
                yield break;
            }

            // Waits one frame before reading the user's master and requiring a player master
            // controller.
            yield return null;
            CharacterMaster master = user.master;
            if (!master || !master.playerCharacterMasterController)
            {
                LogNativePlayerBootstrap("native-user-master-missing");
                yield break;
            }

            BodyIndex commando = BodyCatalog.FindBodyIndex("CommandoBody");
            GameObject commandoPrefab = commando == BodyIndex.None
                ? null : BodyCatalog.GetBodyPrefab(commando);
            if (commando == BodyIndex.None || !commandoPrefab
                || !commandoPrefab.GetComponent<CharacterBody>())
            {
                Log.LogError("HIGHRISE player bootstrap native Commando catalog prefab missing.");
                yield break;
            }
            CharacterBody body = master.GetBody();
            // A body that is already a living Commando with motor, model locator and health keeps
            // its place without a respawn.
            bool bodyReady = body && body.bodyIndex == commando
                && body.characterMotor && body.modelLocator && body.healthComponent
                && body.healthComponent.alive;
            string respawnError = null;
            try
            {
                // A body in a vehicle is ejected first, whether or not it is respawned.
                if (body && body.currentVehicle) body.currentVehicle.EjectPassenger();
                if (!bodyReady)
                {
                    // Runtime-only Commando selection followed by a native respawn
                    // at the layout's spawn point.
                    BodyHandlingConfig config = new BodyHandlingConfig(
                        commando, BodyHandlingPresetIndex.NoBodyPreset);
                    master.SetBaseBodyHandlingConfig(config, commandoPrefab, true);
                    master.PushBodyHandlingConfig(config, commandoPrefab, true);
                    Vector3 foot = world.StandingPoint(HighriseLayout.V(
                        world.Layout.spawn),
                        commandoPrefab.GetComponent<CharacterBody>());
                    CharacterMaster.RespawnArgs args = new CharacterMaster.RespawnArgs
                    {
                        spawnBodyArgs = new CharacterMaster.SpawnBodyArgs
                        {
                            spawnPointPosition = foot + Vector3.up * 0.25f,
                            spawnPointRotation = Quaternion.identity,
                            spawnPointIsFootPos = true
                        },
                        wasRevivedMidStage = false,
                        ignoreMetamorphosis = true
                    };
                    // Respawn takes its argument by reference, so reflection must look it up with
                    // the by-ref type; a missing method throws and is caught below.
                    MethodInfo respawn = typeof(CharacterMaster).GetMethod("Respawn",
                        BindingFlags.Instance | BindingFlags.Public, null,
                        new Type[] { typeof(CharacterMaster.RespawnArgs).MakeByRefType() }, null);
                    if (respawn == null) throw new MissingMethodException(
                        "CharacterMaster.Respawn(in RespawnArgs)");
                    body = respawn.Invoke(master, new object[] { args }) as CharacterBody;
                    Log.LogInfo("HIGHRISE player bootstrap native Commando respawn requested master="
                        + master.name + " returnedBody=" + (body ? body.name : "missing")
                        + " foot=" + foot + " originalNetworkPreference="
                        + user.bodyIndexPreference + " profileSelectionWritten=False ignoreMetamorphosisForTest=True");
                }
            }
            catch (Exception exception) { respawnError = exception.ToString(); }
            if (respawnError != null)
            {
                Log.LogError("HIGHRISE player bootstrap native respawn failed: " + respawnError);
                LogNativePlayerBootstrap("respawn-exception");
                yield break;
            }

            // For up to eight seconds each frame re-reads the master's body. Any change of
            // instance resets the timer, and so does a frame where the body fails
            // NativeValidationBodyReady; a body valid for one continuous second is accepted.
            float bodyDeadline = Time.realtimeSinceStartup + 8f;
            CharacterBody stableBody = null;
            int lastBodyId = 0; float testBodyStableSince = 0f;
            while (user && Time.realtimeSinceStartup < bodyDeadline)
            {
                master = user.master;
                body = master ? master.GetBody() : null;
                int bodyId = body ? body.GetInstanceID() : 0;
                if (bodyId != lastBodyId)
                {
                    Log.LogInfo("HIGHRISE player bootstrap body identity transition old="
                        + lastBodyId + " new=" + bodyId + " body=" + (body ? body.name : "missing")
                        + " frame=" + Time.frameCount);
                    lastBodyId = bodyId;
                    testBodyStableSince = Time.realtimeSinceStartup;
                }
                if (NativeValidationBodyReady(user, body))
                {
                    if (Time.realtimeSinceStartup - testBodyStableSince >= 1f)
                        { stableBody = body; break; }
                }
                else testBodyStableSince = Time.realtimeSinceStartup;
                yield return null;
            }
            LogNativePlayerBootstrap(stableBody ? "ready" : "body-not-ready-after-8s");
            if (stableBody)
            {
                // A stable body that is in a vehicle is ejected before it is handed to the caller.
                if (stableBody.currentVehicle) stableBody.currentVehicle.EjectPassenger();
                completed(user, stableBody);
            }
        }

        /// <summary>
        /// True only when the body is the user's master's current body and points back to that
        /// master, is a player-controlled Commando, and has an enabled motor, a model locator and a
        /// living health component.
        /// </summary>
        private static bool NativeValidationBodyReady(NetworkUser user, CharacterBody body)
        {
            return user && user.master && body
                && user.master.GetBody() == body
                && body.master == user.master
                && body.bodyIndex == BodyCatalog.FindBodyIndex("CommandoBody")
                && body.isPlayerControlled
                && body.characterMotor && body.characterMotor.enabled
                && body.characterMotor.Motor && body.characterMotor.Motor.enabled
                && body.modelLocator
                && body.healthComponent && body.healthComponent.alive;
        }

        /// <summary>
        /// Logs a summary line for the phase, then one line per network user with master, body and
        /// respawn details, so a failed bootstrap can be traced from the log.
        /// </summary>
        private void LogNativePlayerBootstrap(string phase)
        {
            Log.LogInfo("HIGHRISE player bootstrap phase=" + phase
                + " server=" + NetworkServer.active
                + " scene=" + SceneManager.GetActiveScene().name
                + " networkUsers=" + NetworkUser.readOnlyInstancesList.Count
                + " localUsers=" + LocalUserManager.readOnlyLocalUsersList.Count
                + " masters=" + CharacterMaster.readOnlyInstancesList.Count
                + " playerControllers=" + PlayerCharacterMasterController.instances.Count);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                CharacterMaster master = user.master;
                CharacterBody body = master ? master.GetBody() : null;
                NetworkIdentity identity = master
                    ? master.GetComponent<NetworkIdentity>() : null;
                Log.LogInfo("HIGHRISE player bootstrap user=" + user.netId
                    + " local=" + (user.localUser != null)
                    + " isLocalPlayer=" + user.isLocalPlayer
                    + " participating=" + user.isParticipating
                    + " clientLoaded=" + user.serverIsClientLoaded
                    + " preference=" + user.bodyIndexPreference
                    + " master=" + (master ? master.name : "missing")
                    + " masterNetId=" + (identity ? identity.netId.ToString() : "missing")
                    + " runMasterMatches=" + (Run.instance && master
                        && Run.instance.GetUserMaster(user.id) == master)
                    + " prefab=" + (master && master.bodyPrefab
                        ? master.bodyPrefab.name : "missing")
                    + " handlingBody=" + (master && master.hasBodyHandlingConfig
                        ? master.currentBodyHandlingConfig.bodyIndex.ToString() : "missing")
                    + " preventRespawn=" + (master && master.PreventRespawnUntilNextStageServer)
                    + " body=" + (body ? body.name : "missing")
                    + " playerControlled=" + (body && body.isPlayerControlled)
                    + " alive=" + (body && body.healthComponent && body.healthComponent.alive)
                    + " motor=" + (body && body.characterMotor)
                    + " modelLocator=" + (body && body.modelLocator));
            }
        }
    }
}
