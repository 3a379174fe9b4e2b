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
int EFFECT_TYPE_REGENERATE = 9;
int EFFECT_TYPE_TEMPORARY_HITPOINTS = 10;
int EFFECT_TYPE_IMMUNITY = 11;
int EFFECT_TYPE_DAMAGE_IMMUNITY_INCREASE = 12;
int EFFECT_TYPE_DAMAGE_IMMUNITY_DECREASE = 13;
int EFFECT_TYPE_DAMAGE_RESISTANCE = 14;
int EFFECT_TYPE_DAMAGE_REDUCTION = 15;
int EFFECT_TYPE_DISPELMAGICALL = 16;
int EFFECT_TYPE_DISPELMAGICBEST = 17;
int EFFECT_TYPE_SUMMON_CREATURE = 18;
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
