// Stand-in script declarations for the WelleDex stand-in game data: only the functions and constants
// that the WelleDex code and the stand-in module's scripts use. A function's number is its place in
// this file, so scripts compiled against this file run only against this file. The constant values
// are this stand-in's own.

// Effect and duration constants the effect rules read by name.
int EFFECT_TYPE_HEAL = 1;
int EFFECT_TYPE_DAMAGE = 2;
int EFFECT_TYPE_DEATH = 3;
int EFFECT_TYPE_RESURRECTION = 4;
int EFFECT_TYPE_VISUALEFFECT = 5;
int EFFECT_TYPE_BEAM = 6;
int EFFECT_TYPE_AREA_OF_EFFECT = 7;
int EFFECT_TYPE_RUNSCRIPT = 8;
int EFFECT_TYPE_REGENERATE = 10;
int EFFECT_TYPE_TEMPORARY_HITPOINTS = 9;
int EFFECT_TYPE_IMMUNITY = 15;
int EFFECT_TYPE_DAMAGE_IMMUNITY_INCREASE = 12;
int EFFECT_TYPE_DAMAGE_IMMUNITY_DECREASE = 13;
int EFFECT_TYPE_DAMAGE_RESISTANCE = 14;
int EFFECT_TYPE_DAMAGE_REDUCTION = 26;
int EFFECT_TYPE_DISPELMAGICALL = 16;
int EFFECT_TYPE_DISPELMAGICBEST = 17;
int EFFECT_TYPE_SUMMON_CREATURE = 28;
int EFFECT_TYPE_HITPOINTCHANGEWHENDYING = 19;
int EFFECT_TYPE_DISAPPEAR = 20;
int EFFECT_TYPE_APPEAR = 21;
int EFFECT_TYPE_DISAPPEARAPPEAR = 22;
int EFFECT_TYPE_ICON = 23;
int EFFECT_TYPE_KNOCKDOWN = 24;
int DURATION_TYPE_INSTANT = 0;
int DURATION_TYPE_TEMPORARY = 1;
int DURATION_TYPE_PERMANENT = 2;
int SUBTYPE_MAGICAL = 8;
int SUBTYPE_SUPERNATURAL = 16;
int SUBTYPE_EXTRAORDINARY = 24;
int SUBTYPE_UNYIELDING = 32;
int DAMAGE_TYPE_MAGICAL = 8;
int RACIAL_TYPE_INVALID = 255;

// Chat events.
object GetPCChatSpeaker();
string GetPCChatMessage();
int GetIsDM(object oCreature);
void SendMessageToPC(object oPlayer, string sMessage);

// The plugin call interface.
void NWNXPushString(string s);
void NWNXCall(string sPlugin, string sFunction);

// Objects, conversations and stores.
object GetObjectByTag(string sTag, int nNth = 0);
object GetPCSpeaker();
void OpenStore(object oStore, object oPC, int nBonusMarkUp = 0, int nBonusMarkDown = 0);

// Plugin arguments and results, and what the tests' scripts report them with.
void NWNXPushInt(int n);
void NWNXPushFloat(float f);
void NWNXPushObject(object o);
int NWNXPopInt();
float NWNXPopFloat();
string NWNXPopString();
object NWNXPopObject();
string IntToString(int nInteger);

// Locals, the journal and experience.
int TRUE = 1;
int FALSE = 0;
int GetIsPC(object oCreature);
int GetLocalInt(object oObject, string sVarName);
object GetEnteringObject();
void AddJournalQuestEntry(string szPlotID, int nState, object oCreature, int bAllPartyMembers = TRUE, int bAllPlayers = FALSE, int bAllowOverrideHigher = FALSE);
int GetJournalQuestExperience(string szPlotID);
void GiveXPToCreature(object oCreature, int nXpAmount);

// Item property types and the immunities the combat rules read by name.
int ITEM_PROPERTY_CAST_SPELL = 15;
int ITEM_PROPERTY_DAMAGE_REDUCTION = 22;
int ITEM_PROPERTY_DAMAGE_RESISTANCE = 23;
int ITEM_PROPERTY_DAMAGE_VULNERABILITY = 24;
int ITEM_PROPERTY_FREEDOM_OF_MOVEMENT = 75;
int ITEM_PROPERTY_IMMUNITY_DAMAGE_TYPE = 20;
int ITEM_PROPERTY_IMMUNITY_MISCELLANEOUS = 37;
int ITEM_PROPERTY_MIND_BLANK = 46;
int ITEM_PROPERTY_TURN_RESISTANCE = 73;
object GetArea(object oTarget);

// Delayed commands, script chunks, module switches, the campaign database and stored objects.
#define ENGINE_STRUCTURE_0 effect
#define ENGINE_STRUCTURE_1 event
#define ENGINE_STRUCTURE_2 location
void DelayCommand(float fSeconds, action aActionToDelay);
string ExecuteScriptChunk(string sScriptChunk, object oTarget, int bWrapIntoMain = TRUE);
void StartNewModule(string sModuleName);
string GetName(object oObject, int bOriginalName = FALSE);
string GetTag(object oObject);
location GetLocation(object oObject);
object GetItemPossessor(object oItem);
void DestroyObject(object oDestroy, float fDelay = 0.0f);
void SetCampaignInt(string sCampaignName, string sVarName, int nInt, object oPlayer = OBJECT_INVALID);
int GetCampaignInt(string sCampaignName, string sVarName, object oPlayer = OBJECT_INVALID);
void SetCampaignString(string sCampaignName, string sVarName, string sString, object oPlayer = OBJECT_INVALID);
string GetCampaignString(string sCampaignName, string sVarName, object oPlayer = OBJECT_INVALID);
int StoreCampaignObject(string sCampaignName, string sVarName, object oObject, object oPlayer = OBJECT_INVALID, int bSaveObjectState = FALSE);
object RetrieveCampaignObject(string sCampaignName, string sVarName, location locLocation, object oOwner = OBJECT_INVALID, object oPlayer = OBJECT_INVALID, int bLoadObjectState = FALSE);
object GetFirstPC();
string ObjectToString(object oObject);

// Placeables, windows opened by scripts and tile actions.
#define ENGINE_STRUCTURE_3 talent
#define ENGINE_STRUCTURE_4 itemproperty
#define ENGINE_STRUCTURE_5 sqlquery
#define ENGINE_STRUCTURE_6 cassowary
#define ENGINE_STRUCTURE_7 json
object GetLastUsedBy();
json JsonParse(string sJson);
json JsonString(string sString);
int NuiCreate(object oPlayer, json jNui, string sWindowId = "", string sEventScript = "");
void NuiDestroy(object oPlayer, int nUiToken);
void NuiSetBind(object oPlayer, int nUiToken, string sBindName, json jValue);
object NuiGetEventPlayer();
int NuiGetEventWindow();
string NuiGetEventType();
string NuiGetEventElement();
object GetLastPlayerToDoTileAction();

// Death and respawn.
object GetLastPlayerDied();
object GetLastRespawnButtonPresser();
void PopUpDeathGUIPanel(object oPC, int bRespawnButtonEnabled = TRUE, int bWaitForHelpButtonEnabled = TRUE, int nHelpStringReference = 0, string sHelpString = "");
void ApplyEffectToObject(int nDurationType, effect eEffect, object oTarget, float fDuration = 0.0f);
effect EffectResurrection();
effect EffectTemporaryHitpoints(int nHitPoints);

// The effect kinds and immunities the effect and combat rules read by name; where the rules also name one by number
// (NwRules), the value here is that number.
int EFFECT_TYPE_ENTANGLE = 11;
int EFFECT_TYPE_FRIGHTENED = 25;
int EFFECT_TYPE_PARALYZE = 27;
int EFFECT_TYPE_STUNNED = 29;
int EFFECT_TYPE_SLEEP = 30;
int EFFECT_TYPE_CHARMED = 31;
int EFFECT_TYPE_CONFUSED = 32;
int EFFECT_TYPE_CURSE = 33;
int EFFECT_TYPE_CUTSCENE_DOMINATED = 34;
int EFFECT_TYPE_TURNED = 35;
int EFFECT_TYPE_SLOW = 37;
int EFFECT_TYPE_ABILITY_DECREASE = 39;
int EFFECT_TYPE_ATTACK_DECREASE = 41;
int EFFECT_TYPE_DAMAGE_DECREASE = 42;
int EFFECT_TYPE_DAZED = 43;
int EFFECT_TYPE_DEAF = 44;
int EFFECT_TYPE_DISEASE = 45;
int EFFECT_TYPE_AC_DECREASE = 47;
int EFFECT_TYPE_MOVEMENT_SPEED_DECREASE = 49;
int EFFECT_TYPE_SAVING_THROW_DECREASE = 51;
int EFFECT_TYPE_SPELL_RESISTANCE_DECREASE = 53;
int EFFECT_TYPE_SKILL_DECREASE = 55;
int EFFECT_TYPE_DOMINATED = 56;
int EFFECT_TYPE_POISON = 57;
int EFFECT_TYPE_SILENCE = 59;
int EFFECT_TYPE_NEGATIVELEVEL = 61;
int EFFECT_TYPE_BLINDNESS = 67;
int EFFECT_TYPE_PETRIFY = 79;
int EFFECT_TYPE_CUTSCENE_PARALYZE = 80;
int IMMUNITY_TYPE_MIND_SPELLS = 1;
int IMMUNITY_TYPE_POISON = 2;
int IMMUNITY_TYPE_DISEASE = 3;
int IMMUNITY_TYPE_FEAR = 4;
int IMMUNITY_TYPE_TRAP = 5;
int IMMUNITY_TYPE_PARALYSIS = 6;
int IMMUNITY_TYPE_BLINDNESS = 7;
int IMMUNITY_TYPE_DEAFNESS = 8;
int IMMUNITY_TYPE_SLOW = 9;
int IMMUNITY_TYPE_ENTANGLE = 10;
int IMMUNITY_TYPE_STUN = 11;
int IMMUNITY_TYPE_CHARM = 12;
int IMMUNITY_TYPE_SLEEP = 13;
int IMMUNITY_TYPE_DOMINATE = 14;
int IMMUNITY_TYPE_CONFUSED = 15;
int IMMUNITY_TYPE_CURSED = 16;
int IMMUNITY_TYPE_DAZED = 17;
int IMMUNITY_TYPE_SILENCE = 18;
int IMMUNITY_TYPE_ABILITY_DECREASE = 19;
int IMMUNITY_TYPE_AC_DECREASE = 20;
int IMMUNITY_TYPE_ATTACK_DECREASE = 21;
int IMMUNITY_TYPE_DAMAGE_DECREASE = 22;
int IMMUNITY_TYPE_DAMAGE_IMMUNITY_DECREASE = 23;
int IMMUNITY_TYPE_MOVEMENT_SPEED_DECREASE = 24;
int IMMUNITY_TYPE_SAVING_THROW_DECREASE = 25;
int IMMUNITY_TYPE_SPELL_RESISTANCE_DECREASE = 26;
int IMMUNITY_TYPE_SKILL_DECREASE = 27;
int IMMUNITY_TYPE_KNOCKDOWN = 28;
int IMMUNITY_TYPE_NEGATIVE_LEVEL = 29;
int IMMUNITY_TYPE_SNEAK_ATTACK = 30;
int IMMUNITY_TYPE_CRITICAL_HIT = 31;
int IMMUNITY_TYPE_DEATH = 32;

// Henchmen and their commands.
int ASSOCIATE_COMMAND_FOLLOWMASTER = -5;
int ASSOCIATE_COMMAND_LEAVEPARTY = -17;
int GetListenPatternNumber();
object GetMaster(object oAssociate = OBJECT_SELF);
void AddHenchman(object oMaster, object oHenchman = OBJECT_SELF);
void RemoveHenchman(object oMaster, object oHenchman = OBJECT_SELF);
void SetAssociateListenPatterns(object oTarget = OBJECT_SELF);
void SpeakString(string sStringToSpeak, int nTalkVolume = 0);
object GetLastSpeaker();
int GetIsObjectValid(object oObject);

// The rest of what applying an effect reads by name.
int ASSOCIATE_TYPE_SUMMONED = 4;
int EFFECT_TYPE_ABILITY_INCREASE = 38;
int EFFECT_TYPE_CUTSCENEIMMOBILIZE = 84;
int EFFECT_TYPE_ETHEREAL = 60;
int EFFECT_TYPE_INVISIBILITY = 63;
int EFFECT_TYPE_POLYMORPH = 62;
int EFFECT_TYPE_SANCTUARY = 64;
int EFFECT_TYPE_SWARM = 65;
int EFFECT_TYPE_TIMESTOP = 66;
int INVISIBILITY_TYPE_IMPROVED = 3;

// Spells.
int INVISIBILITY_TYPE_NORMAL = 1;
int EFFECT_TYPE_SPELL_FAILURE = 68;
int SPELL_FAILURE_TYPE_ARCANE = 1;
object GetSpellTargetObject();
effect EffectDamage(int nDamageAmount, int nDamageType = 8, int nDamagePower = 0);

// Plugin arguments of the engine's own types.
void NWNXPushEffect(effect e);
object GetModule();
sqlquery SqlPrepareQueryObject(object oObject, string sQuery);
int SqlStep(sqlquery sqlQuery);
string SqlGetString(sqlquery sqlQuery, int nIndex);
int GetAbilityScore(object oCreature, int nAbilityType, int nBaseAbilityScore = FALSE);
int GetGoldPieceValue(object oItem);
int GetCurrentHitPoints(object oObject = OBJECT_SELF);

// The rest of what the rules, the plugins and the save files read by name. Where the code also names one by number
// (NwRules, CombatK, SpellSlots, SpellTable, the client's visual transforms), the value here is that number.
int EFFECT_TYPE_ARCANE_SPELL_FAILURE = 18;
int EFFECT_TYPE_HASTE = 36;
int EFFECT_TYPE_ATTACK_INCREASE = 40;
int EFFECT_TYPE_AC_INCREASE = 46;
int EFFECT_TYPE_MOVEMENT_SPEED_INCREASE = 48;
int EFFECT_TYPE_SAVING_THROW_INCREASE = 50;
int EFFECT_TYPE_SPELL_RESISTANCE_INCREASE = 52;
int EFFECT_TYPE_SKILL_INCREASE = 54;
int EFFECT_TYPE_DARKNESS = 58;
int EFFECT_TYPE_DAMAGE_INCREASE = 69;
int EFFECT_TYPE_ULTRAVISION = 70;
int EFFECT_TYPE_MISS_CHANCE = 71;
int EFFECT_TYPE_CONCEALMENT = 72;
int EFFECT_TYPE_TRUESEEING = 73;
int EFFECT_TYPE_CUTSCENEGHOST = 75;
int EFFECT_TYPE_ELEMENTALSHIELD = 76;
int EFFECT_TYPE_ENEMY_ATTACK_BONUS = 77;
int EFFECT_TYPE_FORCE_WALK = 78;
int EFFECT_TYPE_SPELLLEVELABSORPTION = 82;
int EFFECT_TYPE_SPELL_IMMUNITY = 83;
int EFFECT_TYPE_TIMESTOP_IMMUNITY = 85;
int EFFECT_TYPE_TURN_RESISTANCE_DECREASE = 86;
int EFFECT_TYPE_TURN_RESISTANCE_INCREASE = 87;
int EFFECT_TYPE_BONUS_FEAT = 88;
int EFFECT_TYPE_SEEINVISIBLE = 89;
int EFFECT_TYPE_PACIFY = 90;
int EFFECT_TYPE_MODIFY_ATTACKS = 99;
int INVISIBILITY_TYPE_DARKNESS = 2;
int MISS_CHANCE_TYPE_NORMAL = 0;
int ALIGNMENT_NEUTRAL = 1;
int ALIGNMENT_LAWFUL = 2;
int ALIGNMENT_CHAOTIC = 3;
int ALIGNMENT_GOOD = 4;
int ALIGNMENT_EVIL = 5;
int AC_DODGE_BONUS = 0;
int AC_VS_DAMAGE_TYPE_ALL = 4103;
int SPELL_SCHOOL_GENERAL = 0;
int METAMAGIC_ANY = 255;
int RUNSCRIPT_EFFECT_SCRIPT_TYPE_ON_APPLIED = 1;
int RUNSCRIPT_EFFECT_SCRIPT_TYPE_ON_REMOVED = 2;
int RUNSCRIPT_EFFECT_SCRIPT_TYPE_ON_INTERVAL = 3;
int SAVING_THROW_TYPE_MIND_SPELLS = 1;
int SAVING_THROW_TYPE_POISON = 2;
int SAVING_THROW_TYPE_DISEASE = 3;
int SAVING_THROW_TYPE_FEAR = 4;
int SAVING_THROW_TYPE_SONIC = 5;
int SAVING_THROW_TYPE_ACID = 6;
int SAVING_THROW_TYPE_FIRE = 7;
int SAVING_THROW_TYPE_ELECTRICITY = 8;
int SAVING_THROW_TYPE_POSITIVE = 9;
int SAVING_THROW_TYPE_NEGATIVE = 10;
int SAVING_THROW_TYPE_DEATH = 11;
int SAVING_THROW_TYPE_COLD = 12;
int SAVING_THROW_TYPE_DIVINE = 13;
int IP_CONST_SAVEBASETYPE_FORTITUDE = 1;
int IP_CONST_SAVEBASETYPE_REFLEX = 2;
int IP_CONST_SAVEBASETYPE_WILL = 3;
int IP_CONST_SAVEVS_UNIVERSAL = 0;
int IP_CONST_SAVEVS_MINDAFFECTING = 1;
int IP_CONST_SAVEVS_POISON = 2;
int IP_CONST_SAVEVS_DISEASE = 3;
int IP_CONST_SAVEVS_FEAR = 4;
int IP_CONST_SAVEVS_SONIC = 5;
int IP_CONST_SAVEVS_ACID = 6;
int IP_CONST_SAVEVS_FIRE = 7;
int IP_CONST_SAVEVS_ELECTRICAL = 8;
int IP_CONST_SAVEVS_POSITIVE = 9;
int IP_CONST_SAVEVS_NEGATIVE = 10;
int IP_CONST_SAVEVS_DEATH = 11;
int IP_CONST_SAVEVS_COLD = 12;
int IP_CONST_SAVEVS_DIVINE = 13;
// The spark stone's charge cost (13) lies outside the per-day tokens, so it casts as often as it is used.
int IP_CONST_CASTSPELL_NUMUSES_1_USE_PER_DAY = 8;
int IP_CONST_CASTSPELL_NUMUSES_5_USES_PER_DAY = 12;
int VFX_DUR_INVISIBILITY = 1;
int VFX_IMP_UNSUMMON = 2;
int OBJECT_VISUAL_TRANSFORM_ANIMATION_SPEED = 40;
// What the client's capture tours' scripts (tests/scripts) call: positions, objects, effects, the area's look
// and sound, and the camera.
vector GetPosition(object oTarget);
vector Vector(float x = 0.0f, float y = 0.0f, float z = 0.0f);
location Location(object oArea, vector vPosition, float fOrientation);
object CreateObject(int nObjectType, string sTemplate, location lLocation, int bUseAppearAnimation = 0, string sNewTag = "");
void SetName(object oObject, string sNewName = "");
void ApplyEffectAtLocation(int nDurationType, effect eEffect, location lLocation, float fDuration = 0.0f);
effect EffectVisualEffect(int nVisualEffectId);
effect EffectBeam(int nBeamVisualEffect, object oEffector, int nBodyPart);
void SetWeather(object oTarget, int nWeatherType);
void SetFogAmount(int nFogType, int nFogAmount, object oArea);
void SetFogColor(int nFogType, int nFogColor, object oArea, float fFadeTime);
void SetTileMainLightColor(location lTileLocation, int nMainLight1Color, int nMainLight2Color);
void SetTileSourceLightColor(location lTileLocation, int nSourceLight1Color, int nSourceLight2Color);
void RecomputeStaticLighting(object oArea);
float SetObjectVisualTransform(object oObject, int nTransform, float fValue, int nLerpType, float fLerpDuration);
void ClearObjectVisualTransform(object oObject);
void SetObjectHiliteColor(object oObject, int nColor);
void SetTextureOverride(string sOldTexName, string sNewTexName, object oPC);
void ReplaceObjectAnimation(object oObject, string sOld, string sNew);
object CreateTrapAtLocation(int nTrapType, location lLocation, float fSize, string sTag, int nFaction);
void SetAreaGrassOverride(object oArea, int nMaterialId, string sTexture, float fDensity, float fHeight, vector vAmbientColor, vector vDiffuseColor);
void SetSkyBox(int nSkyBox, object oArea);
void SetTime(int nHour, int nMinute, int nSecond, int nMillisecond);
void MusicBackgroundChangeDay(object oArea, int nTrack);
void MusicBackgroundChangeNight(object oArea, int nTrack);
void MusicBackgroundPlay(object oArea);
void AmbientSoundChangeDay(object oArea, int nTrack);
void AmbientSoundChangeNight(object oArea, int nTrack);
void AmbientSoundPlay(object oArea);
void PlaySound(string sSoundName);
void LockCameraPitch(object oPlayer, int bLocked);
void LockCameraDistance(object oPlayer, int bLocked);
void LockCameraDirection(object oPlayer, int bLocked);
