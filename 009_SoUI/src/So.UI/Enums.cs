/*
 * Declares four plain enumerations shared across the UI. None sets explicit values, so each
 * member's underlying integer is its zero-based position. Inserting or reordering members, as in
 * GameAction, shifts the number of every member after it.
 */
namespace So.UI;

public enum GameAction
{
    Thrust, TurnLeft, TurnRight, Brake, Afterburner, Fire,
    Interact, Mine, AutoMine, NextTarget, Slot1, Slot2, Slot3, Slot4, Slot5, Slot6, Slot7, Slot8, FreeLook, GalaxyMap, SectorMap, Politics, Jump, LaunchCraft, RecallCraft, Collect, Skills, You, Fleet, Territory, Broker, Assistant, EscortFollow, EscortAttack, EscortHold, EscortCollect, BugReport, Settings, Admin, Approach, MatchSpeed, Orbit, KeepAtRange, Pursuit, PowerBias, BiasWeapons, BiasShields, BiasEngines, HoldPosition, Screen, RecoveryCircle, Missions, Crew, Surge, RadarZoomIn, RadarZoomOut, Tackle, OrbitCamera, OrbitReset, Light, LightDrone
}

public enum UiLanguage { English, Pseudo }

public enum ChatLineStyle { Player, System, Server }

public enum ConfirmPress { None, Arm, Yes, No }
