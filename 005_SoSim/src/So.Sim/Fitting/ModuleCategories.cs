/*
 * Module id strings kept as constants, each prefixed core:module/ and most ending in a size letter
 * such as _s or _l. They are const, so every value is copied into the code that uses it.
 */
namespace So.Sim.Fitting;

// Module ids
public static class ModuleIds {
    public const string LaserTurret = "core:module/laser_turret_s";
    public const string MassDriver = "core:module/mass_driver_s";
    /// <summary>
    /// This id ends in the model tag cx20, not in a size letter.
    /// </summary>
    public const string MiningLaserCx20 = "core:module/mining_laser_cx20";
    public const string IonThruster = "core:module/ion_thruster_s";
    public const string IonThrusterL = "core:module/ion_thruster_l";
    public const string SurveyScanner = "core:module/survey_scanner_s";
    public const string CargoPod = "core:module/cargo_pod_s";
    public const string DroneBayL = "core:module/drone_bay_l";
    public const string DroneBayXL = "core:module/drone_bay_xl";
    public const string DroneLaser = "core:module/drone_laser";
    public const string DroneMiningLaserS = "core:module/drone_mining_laser_s";
    public const string DroneMiningLaserM = "core:module/drone_mining_laser_m";
    public const string DroneMiningLaserL = "core:module/drone_mining_laser_l";
    /// <summary>
    /// DroneScoop maps to the _s id, while its const name carries no size, unlike DroneScoopM and
    /// DroneScoopL.
    /// </summary>
    public const string DroneScoop = "core:module/drone_scoop_s";
    public const string DroneScoopM = "core:module/drone_scoop_m";
    public const string DroneScoopL = "core:module/drone_scoop_l";
    public const string BrokerLink = "core:module/broker_link_s";
}
