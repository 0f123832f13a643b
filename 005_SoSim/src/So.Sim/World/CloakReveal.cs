namespace So.Sim.World;

/// <summary>Why a cloaked ship was revealed; recorded with the ship in
/// <see cref="SectorWorld.CloakReveals"/>. No reason is named yet.</summary>
public enum CloakReveal : byte
{
}
