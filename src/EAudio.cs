/// <summary>
/// Holds only string constants, reached as EAudio.NAME: bus names, mixer names, ambience clip
/// names, sound effect names and user-interface sound names. The class has no methods and no
/// mutable state. C# copies a const value into each caller when that caller is compiled, so a
/// changed value reaches other assemblies only once they are rebuilt. Many values do not match
/// their constant names word for word. The string itself, not the constant name, is what has to
/// agree with whatever it is compared against.
/// </summary>
public class EAudio
{
    /// <summary>
    /// Four bus names come first. The ambient bus value is Ambience, while the ambient mixer values
    /// further down read Ambient and MasterAmbient, so the bus set and the mixer set cannot be
    /// swapped for each other.
    /// </summary>
    public const string BUS_AMBIENT = "Ambience";

    public const string BUS_MUSIC = "Music";

    public const string BUS_SFX = "SFX";

    /// <summary>
    /// The value is VoiceOver in one word, while the matching mixer values shorten it to VO and
    /// MasterVO.
    /// </summary>
    public const string BUS_VOICE_OVER = "VoiceOver";

    /// <summary>
    /// Mixer names split into a master set, each value starting with Master, and a plain set below.
    /// MasterVol is the only master value that names no category.
    /// </summary>
    public const string MIXER_MASTER = "MasterVol";

    public const string MIXER_MASTER_AMBIENT = "MasterAmbient";

    public const string MIXER_MASTER_MUSIC = "MasterMusic";

    public const string MIXER_MASTER_SFX = "MasterSFX";

    public const string MIXER_MASTER_VO = "MasterVO";

    /// <summary>
    /// Plain mixer names. LoudSFX has neither a master counterpart nor a bus, so that category
    /// exists only in this set.
    /// </summary>
    public const string MIXER_AMBIENT = "Ambient";

    /// <summary>
    /// This is the same text as BUS_MUSIC, so comparing strings cannot tell whether a Music value
    /// came from the bus set or the mixer set. Comparison with == is also case-sensitive, so music
    /// would not equal it.
    /// </summary>
    public const string MIXER_MUSIC = "Music";

    public const string MIXER_LOUD_SFX = "LoudSFX";

    /// <summary>
    /// This is the same text as BUS_SFX, with the same caveat as the music pair above.
    /// </summary>
    public const string MIXER_SFX = "SFX";

    public const string MIXER_VO = "VO";

    /// <summary>
    /// Ambience clip names start here. Most values follow the pattern Ambience_Name_Loop, but
    /// Checkpoint_Ambience_Loop, Collectibles_Ambience_Loop and Crystal_Ambience_Loop put the name
    /// first, so a search for the prefix Ambience_ would miss them.
    /// </summary>
    public const string AMBIENCE_ANIMUS_LAIR = "Ambience_AnimusLair_Loop";

    public const string AMBIENCE_CHECKPOINT = "Checkpoint_Ambience_Loop";

    public const string AMBIENCE_CELESTIAL_PALACE = "Ambience_CelestialPalace_Loop";

    public const string AMBIENCE_COLLECTIBLES = "Collectibles_Ambience_Loop";

    public const string AMBIENCE_CREEPY_FOREST = "Ambience_CreepyForest_Loop";

    public const string AMBIENCE_CRYSTALS = "Crystal_Ambience_Loop";

    public const string AMBIENCE_DEEP_CAVE = "Ambience_DeepCave_Loop";

    public const string AMBIENCE_DIVINITY_GEM = "Ambience_DivinityGem_Loop";

    public const string AMBIENCE_DRONE_SENTRY = "Ambience_DroneSentry_Loop";

    public const string AMBIENCE_ELEVATOR = "Ambience_Elevator_Loop";

    public const string AMBIENCE_FLASHBACK_A3L01 = "Ambience_FlashbackA3L01_Loop";

    public const string AMBIENCE_FLYING_PLATFORM = "Ambience_FlyingPlatform_Loop";

    public const string AMBIENCE_FIRE = "Ambience_Fire_Loop";

    public const string AMBIENCE_FOREST = "Ambience_Forest_Loop";

    public const string AMBIENCE_GENERATOR = "Ambience_Generator_Loop";

    public const string AMBIENCE_HUGE_WATERFALL = "Ambience_HugeWaterfall_Loop";

    /// <summary>
    /// This is the only AMBIENCE_ constant in the class whose value lacks the _Loop suffix.
    /// </summary>
    public const string AMBIENCE_LIGHTNING = "Ambience_Lightning";

    public const string AMBIENCE_MICTLAN = "Ambience_Mictlan_Loop";

    public const string AMBIENCE_MICTLAN_SWALLOW = "Ambience_MictlanSwallow_Loop";

    public const string AMBIENCE_MILL = "Ambience_Mill_Loop";

    /// <summary>
    /// The value keeps the A2 tag from the constant name, unlike the two rotating A3 constants
    /// below.
    /// </summary>
    public const string AMBIENCE_MOVING_BLOCKS_A2 = "Ambience_MovingBlocksA2_Loop";

    public const string AMBIENCE_MOVING_BLOCKS_SWAMP_A2 = "Ambience_MovingBlocksSwampA2_Loop";

    public const string AMBIENCE_RAIN = "Ambience_Rain_Loop";

    /// <summary>
    /// The A3 in the constant name is absent from the value, Ambience_RotatingPlatform_Loop. The
    /// rotating spike constant below drops it in the same way.
    /// </summary>
    public const string AMBIENCE_ROTATING_PLATFORM_A3 = "Ambience_RotatingPlatform_Loop";

    public const string AMBIENCE_ROTATING_SPIKE_A3 = "Ambience_RotatingSpike_Loop";

    public const string AMBIENCE_SWAMP = "Ambience_Swamp_Loop";

    public const string AMBIENCE_SYLVEON_ASCENT = "Ambience_SylveonAscent_Loop";

    public const string AMBIENCE_SYLVEON_TRIALS = "Ambience_SylveonTrials_Loop";

    public const string AMBIENCE_SYLVEON_TRIALS_ENTRANCE = "Ambience_SylveonTrialsEntrance_Loop";

    public const string AMBIENCE_TREKIE_DOOR = "Ambience_TrekieDoor_Loop";

    public const string AMBIENCE_UNKNOWN_DEPTHS = "Ambience_UnknownDepths_Loop";

    public const string AMBIENCE_WASP = "Ambience_Wasp_Loop";

    public const string AMBIENCE_WATER = "Ambience_Water_Loop";

    public const string AMBIENCE_WATERFALL = "Ambience_Waterfall_Loop";

    public const string AMBIENCE_WIND = "Ambience_Wind_Loop";

    public const string AMBIENCE_WINDY_SWAMP = "Ambience_WindySwamp_Loop";

    public const string AMBIENCE_WORM_SLOW = "Ambience_WormSlow_Loop";

    public const string AMBIENCE_WORM_FAST = "Ambience_WormFast_Loop";

    /// <summary>
    /// Sound effect names follow, roughly in alphabetical order of constant name. Values drop the
    /// SFX_ prefix and mostly read Subject_Action. The first one, AnimusElevatorDescent, already
    /// differs from its constant name.
    /// </summary>
    public const string SFX_ANIMUS_LAIR_DESCENT = "AnimusElevatorDescent";

    public const string SFX_ANIMUS_DESTROY_CRYSTAL = "Animus_DestroyCrystal";

    public const string SFX_ARMY_MARCHING_A2L02 = "ArmyMarchingA2L02";

    public const string SFX_BAT_DIE = "Bat_Die";

    public const string SFX_BAT_FLY = "Bat_Flight_Loop";

    public const string SFX_BAT_TRIGGER = "Bat_Trigger";

    public const string SFX_BLOX_FAIL_SPAWN = "Blox_FailSpawn";

    public const string SFX_BLOX_RECHARGE = "Blox_Recharge";

    public const string SFX_BLOX_SNAP = "Blox_Snap";

    public const string SFX_BLOX_SPAWN = "Blox_Spawn";

    public const string SFX_BLOX_SPIN = "Blox_Spin";

    public const string SFX_BLOX_SPIN_COG = "Blox_SpinCog";

    public const string SFX_BLOX_SPIN_COG_WATER = "Blox_SpinCog_Water";

    public const string SFX_BLOX_UNLOCK = "Blox_Unlock";

    public const string SFX_BLOX_UNSNAP = "Blox_Unsnap";

    public const string SFX_BLUE_CRYSTAL_BLOCK_FALLING_ROOF_TRAP_A3L03 = "BlueCrystalBlock_FallingRoofTrapA3L03";

    public const string SFX_BLUE_CRYSTAL_BLOCK_TRIGGER = "BlueCrystalBlock_Trigger";

    public const string SFX_BOAT_CRASH = "Boat_Crash";

    public const string SFX_BOAT_FALL = "Boat_Fall";

    public const string SFX_BOAT_MOVE = "Boat_Move_Loop";

    public const string SFX_BOAT_STOP = "Boat_Stop";

    public const string SFX_BRIDGE_FALL_A2L02_HIT = "BridgeFallA2L02_Hit";

    public const string SFX_BRIDGE_FALL_A2L02_NOISE = "BridgeFallA2L02_Noise";

    public const string SFX_CHECKPOINT_TURN_IN = "Checkpoint_TurnIn";

    public const string SFX_CHECKPOINT_TRIGGER = "Checkpoint_Trigger";

    public const string SFX_CHECKPOINT_TELEPORT = "Checkpoint_Teleport";

    /// <summary>
    /// The constant says KAMLOOPS, but the value names a break-free clip,
    /// Collectibles_KamloopBreakFree. The lore pick-up constant below likewise maps to the plain
    /// Collectibles_Collect.
    /// </summary>
    public const string SFX_COLLECTIBLES_KAMLOOPS = "Collectibles_KamloopBreakFree";

    public const string SFX_COLLECTIBLES_LORE_PICK_UP = "Collectibles_Collect";

    public const string SFX_COLLECTIBLES_ROTATE_READER = "Collectibles_RotateReader";

    public const string SFX_COMET = "Comet";

    public const string SFX_CRYSTAL_POP_OUT = "Crystal_PopOut";

    public const string SFX_CRYSTAL_POP_OUT_INTENSE = "Crystal_PopOutIntense";

    public const string SFX_DIVINITIES_ALL = "Divinities_All";

    public const string SFX_DIVINITIES_FIRAS = "Divinities_Firas";

    public const string SFX_DIVINITIES_GEM_PICK_UP = "DivinityGem_PickUp";

    public const string SFX_DIVINITIES_GEM_TURN_IN = "DivinityGem_TurnIn";

    /// <summary>
    /// Although it sits among the SFX_ constants, this value starts with Divinities_ and ends in
    /// _Loop, as SFX_DIVINITIES_NOX does below. The SFX prefix on a constant says nothing about the
    /// form of its value.
    /// </summary>
    public const string SFX_DIVINITIES_HOURGLASS_AMBIENCE = "Divinities_HourglassAmbience_Loop";

    public const string SFX_DIVINITIES_LUXANNA = "Divinities_Luxanna";

    public const string SFX_DIVINITIES_NOX = "Divinities_Nox_Loop";

    public const string SFX_DIVINITIES_NOX_METEOR = "Divinities_NoxMeteor";

    public const string SFX_DIVINITIES_ORLOGG = "Divinities_Orlogg";

    public const string SFX_DIVINITIES_PLATFORM_TRIGGER_STANDALONE = "Divinities_PlatformTrigger_Standalone";

    public const string SFX_DIVINITIES_PLATFORM_TRIGGER_MAGIC = "Divinities_PlatformTrigger_Magic";

    public const string SFX_DIVINITIES_SHEN = "Divinities_Shen";

    /// <summary>
    /// SFX_EARTHQUAKE, the falling platform fall and the falling rock fall all map to values ending
    /// in _Loop, though their constant names carry no such marker.
    /// </summary>
    public const string SFX_EARTHQUAKE = "Earthquake_Loop";

    public const string SFX_FALLING_PLATFORM_FALL = "FallingPlatform_Fall_Loop";

    public const string SFX_FALLING_PLATFORM_TRIGGER = "FallingPlatform_Trigger";

    public const string SFX_FALLING_ROCK_EXPLOSION = "FallingRock_Explosion";

    public const string SFX_FALLING_ROCK_FALLING = "FallingRock_Fall_Loop";

    public const string SFX_FALLING_ROCK_LAND = "FallingRock_Land";

    public const string SFX_FALLING_ROCK_TRIGGER = "FallingRock_Trigger";

    public const string SFX_FIRAS_ENIGMA_ACTIVATE_ANIMAL = "FirasEnigmaA3L04_ActivateAnimal";

    public const string SFX_FIRAS_ENIGMA_COG = "FirasEnigmaA3L04_Cog_Loop";

    public const string SFX_FIRAS_ENIGMA_COMPLETE = "FirasEnigmaA3L04_Complete";

    public const string SFX_FIRAS_ENIGMA_FAIL = "FirasEnigmaA3L04_Fail";

    public const string SFX_FIRAS_ENIGMA_NEXT = "FirasEnigmaA3L04_Next";

    public const string SFX_FIRAS_ENIGMA_PLATFORM_TRIGGER = "FirasEnigmaA3L04_Platform_Trigger";

    public const string SFX_FIRAS_ENIGMA_PLATFORM_INITIALIZE = "FirasEnigmaA3L04_Platform_Initialize";

    /// <summary>
    /// Fireflies_Ambience_Loop is another ambience-shaped value kept under an SFX_ name.
    /// </summary>
    public const string SFX_FIREFLIES_AMBIENCE = "Fireflies_Ambience_Loop";

    public const string SFX_FIREFLIES_TRIGGER = "Fireflies_Trigger";

    public const string SFX_FLASHBACK_IN_A3L01 = "FlashbackInA3L01";

    public const string SFX_FLASHBACK_OUT_A3L01 = "FlashbackOutA3L01";

    public const string SFX_GEYSER = "Geyser";

    public const string SFX_KAMLOOP_LANTERN_TRIGGER = "KamloopLantern_Trigger";

    public const string SFX_LASER_IDLE = "Laser_Idle_Loop";

    public const string SFX_LASER_BLOCKED = "Laser_Blocked_Loop";

    public const string SFX_LIGHTNING_A3L01 = "LightningA3L01";

    public const string SFX_LUXANNA_ENIGMA_FLASH = "LuxannaEnigmaA3L04_Flash";

    public const string SFX_MICTLAN_ASCENT_A2L03 = "MictlanElevatorAscentA2L03";

    public const string SFX_MICTLAN_GET_HIT = "Mictlan_GetHit";

    public const string SFX_MICTLAN_HEAD_ATTACK = "MictlanHead_Attack";

    public const string SFX_MICTLAN_PLATFORM_VANISH = "Mictlan_PlatformVanish";

    public const string SFX_MICTLAN_STATUE_A2L03 = "MictlanStatueA2L03";

    public const string SFX_MUFFLED_EXPLOSION_A2L02 = "MuffledExplosionA2L02";

    public const string SFX_MUSHROOM_START_GLOWING = "Mushroom_StartGlowing";

    public const string SFX_MUSHROOM_STOP_GLOWING = "Mushroom_StopGlowing";

    /// <summary>
    /// The constant mentions death and respawn, but the value is just Nox_Death, and this class has
    /// no separate Nox respawn value.
    /// </summary>
    public const string SFX_NOX_DEATH_AND_RESPAWN = "Nox_Death";

    /// <summary>
    /// Footsteps come in walking and running pairs for grass, rock and wood. Slime and water lily
    /// have a single Nox_Footstep_ value each, so a choice between walk and run has only one value
    /// to use for those two surfaces.
    /// </summary>
    public const string SFX_NOX_FOOTSTEP_GRASS_WALK = "Nox_FootstepWalking_Grass";

    public const string SFX_NOX_FOOTSTEP_GRASS_RUN = "Nox_FootstepRunning_Grass";

    public const string SFX_NOX_FOOTSTEP_ROCK_WALK = "Nox_FootstepWalking_Rock";

    public const string SFX_NOX_FOOTSTEP_ROCK_RUN = "Nox_FootstepRunning_Rock";

    public const string SFX_NOX_FOOTSTEP_SLIME = "Nox_Footstep_Slime";

    public const string SFX_NOX_FOOTSTEP_WATER_LILY = "Nox_Footstep_WaterLily";

    public const string SFX_NOX_FOOTSTEP_WOOD_WALK = "Nox_FootstepWalking_Wood";

    public const string SFX_NOX_FOOTSTEP_WOOD_RUN = "Nox_FootstepRunning_Wood";

    public const string SFX_NOX_GRAB_WALL = "Nox_GrabWall";

    /// <summary>
    /// Landing values cover blox, grass, rock, slime and wood. There is no water lily landing, and
    /// the only wall slide value is for grass.
    /// </summary>
    public const string SFX_NOX_LANDING_BLOX = "Nox_Landing_Blox";

    public const string SFX_NOX_LANDING_GRASS = "Nox_Landing_Grass";

    public const string SFX_NOX_LANDING_ROCK = "Nox_Landing_Rock";

    public const string SFX_NOX_LANDING_SLIME = "Nox_Landing_Slime";

    public const string SFX_NOX_LANDING_WOOD = "Nox_Landing_Wood";

    public const string SFX_NOX_PLATFORM_SPAWN = "NoxPlatform_Spawn";

    public const string SFX_NOX_PLATFORM_DESPAWN = "NoxPlatform_Despawn";

    public const string SFX_NOX_WALL_SLIDE_GRASS = "Nox_WallSlide_Grass";

    public const string SFX_OPEN_COLLECTIBLES_DOOR = "Door_Open_CollectiblesDungeon";

    public const string SFX_OPEN_HIDDEN_DOOR = "Door_Open_HiddenDoor";

    public const string SFX_OPEN_ROCK_DOOR = "Door_Open_Rock";

    /// <summary>
    /// These two values spell the prefix OrlogEnigmaA3L04 with one g. The materialize value below
    /// spells it OrloggEnigmaA3L04, and all three constant names say ORLOGG.
    /// </summary>
    public const string SFX_ORLOGG_ENIGMA_DOOR_CLOSE = "OrlogEnigmaA3L04_Door_Close";

    public const string SFX_ORLOGG_ENIGMA_DOOR_OPEN = "OrlogEnigmaA3L04_Door_Open";

    public const string SFX_ORLOGG_ENIGMA_PLATFORM_MATERIALIZE = "OrloggEnigmaA3L04_PlatformMaterialize";

    /// <summary>
    /// Seven piano values, Piano_1 to Piano_7, differ only in the number. Building one from an
    /// index needs the range 1 to 7; index 0 or 8 has no constant.
    /// </summary>
    public const string SFX_PIANO_1 = "Piano_1";

    public const string SFX_PIANO_2 = "Piano_2";

    public const string SFX_PIANO_3 = "Piano_3";

    public const string SFX_PIANO_4 = "Piano_4";

    public const string SFX_PIANO_5 = "Piano_5";

    public const string SFX_PIANO_6 = "Piano_6";

    public const string SFX_PIANO_7 = "Piano_7";

    public const string SFX_PILLAR_FALL_A2L02 = "PillarFallA2L02";

    public const string SFX_PORTAL_DISSIPATE = "Portal_Dissipate";

    public const string SFX_PORTAL_MATERIALIZE = "Portal_Materialize";

    public const string SFX_PORTAL_TELEPORT = "Portal_Teleport";

    public const string SFX_PRISON_BAR = "PrisonBar";

    public const string SFX_PROJECTION_PLATFORM_EXPLODE = "ProjectionPlatform_Explode";

    public const string SFX_PROJECTION_PLATFORM_RESPAWN = "ProjectionPlatform_Respawn";

    public const string SFX_PROLOGUE = "Prologue";

    public const string SFX_RAVORIA_BANISHED = "RavoriaBanishedA3L01";

    public const string SFX_RAVORIA_TRAP_LARGE = "RavoriaTrap_Large";

    public const string SFX_RAVORIA_TRAP_SMALL = "RavoriaTrap_Small";

    public const string SFX_RHINO_CHARGING = "Rhino_Charging";

    public const string SFX_RHINO_FOOTSTEP = "Rhino_Footstep_Loop";

    public const string SFX_RHINO_HIT = "Rhino_Hit";

    public const string SFX_ROCK_PILE_TRIGGER = "RockPile_Trigger";

    public const string SFX_ROTATING_PLATFORM_A3_TRIGGER = "RotatingPlatform_Trigger";

    /// <summary>
    /// The constant ends in A4, but the value, RotatingCube_Rotate, carries no act tag.
    /// </summary>
    public const string SFX_ROTATING_CUBE_A4 = "RotatingCube_Rotate";

    public const string SFX_RUNES_TO_SYLVEON_A3L04 = "RunesToSylveonA3L04";

    public const string SFX_SENTINEL_OF_SORROW_A2L01 = "SentinelOfSorrowA2L01";

    public const string SFX_SENTRY_DETECT = "Sentry_Detect";

    public const string SFX_SHEN_BLADES_A3L03 = "ShenBladesA3L03";

    public const string SFX_SHEN_ENIGMA_FIRE_BEAM = "ShenEnigmaA3L04_FireBeam";

    public const string SFX_SHEN_ENIGMA_FIRE_PLATFORM = "ShenEnigmaA3L04_FirePlatform";

    public const string SFX_SHOOTER_ATTACK = "Shooter_Attack";

    public const string SFX_SHOOTER_BULLET_DESTROYED = "ShooterBullet_Destroyed";

    public const string SFX_SHOOTER_CLOSE = "Shooter_Close";

    public const string SFX_SHOOTER_OPEN = "Shooter_Open";

    public const string SFX_SLIME_DIE = "Slime_Die";

    public const string SFX_SLIME_JUMP = "Slime_Jump";

    public const string SFX_SLIME_LAND = "Slime_Land";

    public const string SFX_SLIME_RESPAWN = "Slime_Respawn";

    public const string SFX_SLIME_SLIDE = "Slime_Slide";

    public const string SFX_STRYX_LIGHT_APPARITION_A3L01 = "StryxLightApparitionA3L01";

    public const string SFX_STRYX_LANDING = "Stryx_Land";

    public const string SFX_SWORDFISH_IN = "Swordfish_In";

    public const string SFX_SWORDFISH_OUT = "Swordfish_Out";

    public const string SFX_SYLVEON_TRIALS_ELEVATOR = "SylveonTrialsEntranceElevatorA3L04";

    public const string SFX_TEAR_RESPAWN = "Tear_Respawn";

    public const string SFX_TEAR_DESTROYED = "Tear_Destroyed";

    public const string SFX_TREKIE_DOOR_CLOSE = "TrekieDoor_Close";

    public const string SFX_TREKIE_DOOR_OPEN = "TrekieDoor_Open";

    public const string SFX_TRIANGLE_ELEVATOR = "TriangleElevator_Active_Loop";

    public const string SFX_UNDERGROUND_ENTRANCE_A2L02 = "UndergroundEntranceA2L02";

    public const string SFX_WASP_ATTACK = "Wasp_Attack";

    public const string SFX_WASP_DIE = "Wasp_Die";

    public const string SFX_WASP_NEST_DESTROYED = "WaspNest_Destroyed";

    public const string SFX_WASP_RESPAWN = "Wasp_Respawn";

    public const string SFX_WATER_LILY_TRIGGER = "WaterLily_Trigger";

    /// <summary>
    /// User-interface sound names, all starting with UI_. The constant UI_EXTRA maps to
    /// UI_ExtraOption.
    /// </summary>
    public const string UI_OPTIONS_TAB = "UI_OptionsTab";

    public const string UI_BACK = "UI_Back";

    public const string UI_CONFIRM = "UI_Confirm";

    public const string UI_INVALID = "UI_Invalid";

    public const string UI_EXTRA = "UI_ExtraOption";

    public const string UI_NAVIGATION = "UI_Navigation";

    /// <summary>
    /// From here on, ambience and SFX constants are neither grouped nor sorted, so these entries
    /// have to be found by value rather than by position.
    /// </summary>
    public const string AMBIENCE_LARGE_GENERATOR_A4L03 = "Ambience_LargeGeneratorA4L03_Loop";

    public const string SFX_GENERATOR_DEACTIVATE_PIPES = "Generator_DeactivatePipes";

    public const string SFX_GENERATOR_EXPLODE = "Generator_Explode";

    public const string SFX_OPEN_SYLVEON_DOOR = "Door_Open_Sylveon";

    public const string SFX_BLUE_CRYSTAL_BREAK = "BlueCrystal_Break";

    public const string SFX_FINAL_BOSS_ELEVATOR = "FinalBoss_Elevator";

    public const string SFX_FINAL_BOSS_BULLET_DEATH = "FinalBoss_Bullet_Death";

    public const string SFX_FINAL_BOSS_LASER_FIRE = "FinalBoss_Laser_Fire";

    public const string SFX_FINAL_BOSS_LASER_CHARGE = "FinalBoss_Laser_Charge";

    public const string SFX_FINAL_BOSS_PILLARS_CHARGE = "FinalBoss_Pillars_Charge";

    public const string SFX_FINAL_BOSS_PILLARS_WARNING = "FinalBoss_Pillars_Warning";

    public const string SFX_FINAL_BOSS_PILLARS_POP = "FinalBoss_Pillars_Pop";

    public const string SFX_FINAL_BOSS_BEAM_CHARGE = "FinalBoss_Beam_Charge";

    public const string SFX_FINAL_BOSS_GET_HIT = "FinalBoss_GetHit";

    public const string SFX_FINAL_BOSS_BEAM = "FinalBoss_Beam_Loop";

    public const string SFX_PROPS_TWIG_BUSH = "Props_TwigBush";

    public const string SFX_PROPS_CREEPER = "Props_Creeper";

    public const string SFX_PROPS_GRASS_BUSH = "Props_GrassBush";

    public const string AMBIENCE_ANIMUS_CAVE = "Ambience_AnimusCave_Loop";

    public const string SFX_ANIMUS_STRUGGLE = "Animus_Struggle";

    public const string AMBIENCE_HOVER_ROVER = "Ambience_HoverRover_Loop";

    public const string SFX_FINAL_BOSS_DISSIPATE = "FinalBoss_Dissipate";

    /// <summary>
    /// The constant says move, while the value, FinalBoss_GroundLower, names one direction only.
    /// </summary>
    public const string SFX_FINAL_BOSS_GROUND_MOVE = "FinalBoss_GroundLower";

    public const string SFX_FINAL_BOSS_MATERIALIZE = "FinalBoss_Materialize";

    public const string SFX_FINAL_BOSS_SHOOT_SELF = "FinalBoss_ShootSelf";

    public const string SFX_FINAL_BOSS_SHOOT_WALLS = "FinalBoss_ShootWalls";

    public const string SFX_FINAL_BOSS_STOMP = "FinalBoss_Stomp";

    public const string AMBIENCE_FINAL_BOSS = "Ambience_FinalBoss_Loop";

    public const string SFX_MINI_TRACTOR_BEAM_BREAK = "MiniTractorBeam_Break";

    public const string AMBIENCE_MINI_TRACTOR_BEAM = "Ambience_MiniTractorBeam_Loop";

    /// <summary>
    /// The constant says generator, but the value names an electric crystal, as
    /// SFX_GENERATOR_BREAK_ELECTRIC below does with ElectricCrystal_Break.
    /// </summary>
    public const string AMBIENCE_GENERATOR_ELECTRIC = "Ambience_ElectricCrystal_Loop";

    public const string SFX_GENERATOR_BREAK_ELECTRIC = "ElectricCrystal_Break";

    public const string SFX_BOSS_ELEVATOR_ROCK_CLOSE = "BossElevator_Rock_Close";

    public const string SFX_BOSS_ELEVATOR_ROCK_OPEN = "BossElevator_Rock_Open";

    public const string SFX_BOSS_ELEVATOR_ROCK_MOVEMENT = "BossElevator_Rock_Movement";

    public const string SFX_LEVEL_PORTAL_TRIGGER = "LevelPortal_Trigger";

    /// <summary>
    /// Shoot loop and shoot out form a pair. The two bullet values below are a separate set, split
    /// into Self and Walls like SFX_FINAL_BOSS_SHOOT_SELF and SFX_FINAL_BOSS_SHOOT_WALLS above.
    /// </summary>
    public const string SFX_FINAL_BOSS_SHOOT_LOOP = "FinalBoss_Shoot_Loop";

    public const string SFX_FINAL_BOSS_SHOOT_OUT = "FinalBoss_Shoot_Out";

    /// <summary>
    /// The value ends in _Trigger, ExplodingRock_Trigger, though the constant name has no trigger
    /// marker.
    /// </summary>
    public const string SFX_EXPLODING_ROCK = "ExplodingRock_Trigger";

    /// <summary>
    /// The no-blox zone set has one _Active_Loop value plus Enter and Exit values that lack _Loop.
    /// </summary>
    public const string SFX_NO_BLOX_ZONE_ACTIVE = "NoBloxZone_Active_Loop";

    public const string SFX_NO_BLOX_ZONE_ENTER = "NoBloxZone_Enter";

    public const string SFX_NO_BLOX_ZONE_EXIT = "NoBloxZone_Exit";

    public const string SFX_PILLAR_SPLASH_A2L02 = "PillarSplashA2L02";

    public const string SFX_FINAL_BOSS_SHOOT_BULLETS_SELF = "FinalBoss_ShootBullets_Self";

    public const string SFX_FINAL_BOSS_SHOOT_BULLETS_WALLS = "FinalBoss_ShootBullets_Walls";

    public const string SFX_FINAL_BOSS_ROLL = "FinalBoss_Roll_Loop";

    public const string SFX_FINAL_BOSS_HIT_FLASH_EXPLODE = "FinalBoss_HitFlashExplode";

    /// <summary>
    /// Last entry. Nothing in the class requires values to be unique, as the shared Music and SFX
    /// texts show, so a duplicate or misspelt value still compiles.
    /// </summary>
    public const string SFX_FINAL_BOSS_VERTICAL_INTRO = "FinalBoss_VerticalIntro";
}
