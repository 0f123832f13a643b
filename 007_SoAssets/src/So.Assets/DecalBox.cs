using System.Numerics;

namespace So.Assets;

/// <summary>An oriented box: a centre, three unit axes and the half extents along them.</summary>
/// <param name="Slot">The layout's key for it inside the ship file.</param>
/// <param name="Centre">The centre, in ship space.</param>
/// <param name="U">The first axis, a unit vector.</param>
/// <param name="V">The second axis, a unit vector.</param>
/// <param name="N">The depth axis, a unit vector.</param>
/// <param name="HalfU">The half extent along U.</param>
/// <param name="HalfV">The half extent along V.</param>
/// <param name="HalfN">The half extent along N.</param>
public sealed record DecalBox(string Slot, Vector3 Centre, Vector3 U, Vector3 V, Vector3 N, float HalfU, float HalfV, float HalfN)
{
	/// <summary>The area of the face spanned by U and V.</summary>
	public float Area => 4 * HalfU * HalfV;

	/// <summary>Whether a point, in ship space, lies within the box.</summary>
	/// <param name="p">A point, in ship space.</param>
	public bool Contains(Vector3 p)
	{
		// The offset from the centre, projected onto each axis below, gives the point's
		// coordinates in the box's own frame.
		Vector3 d = p - Centre;
		// The test is inclusive, so with HalfU of 2 a point exactly 2 along U still counts as
		// inside. Projections are only true distances while U, V and N stay unit vectors.
		return MathF.Abs(Vector3.Dot(d, U)) <= HalfU && MathF.Abs(Vector3.Dot(d, V)) <= HalfV && MathF.Abs(Vector3.Dot(d, N)) <= HalfN;
	}
}
