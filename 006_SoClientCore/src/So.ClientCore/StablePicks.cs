namespace So.ClientCore;

/// <summary>One pick per remote that stops changing once it is settled. A pick made for a named
/// remote is final; a pick made without a name is kept until a named one replaces it.</summary>
public sealed class StablePicks<T> where T : class
{
	private readonly Dictionary<uint, (T Pick, bool Named)> _picks = [];

	/// <summary><paramref name="named"/> is whether the remote behind <paramref name="choose"/>
	/// resolved a name: a named answer is final, an unnamed one is kept until a named answer
	/// arrives. A null choice is not stored.</summary>
	public T Get(uint id, bool named, Func<T> choose)
	{
		// A stored named pick is final. A stored unnamed pick is reused only for unnamed calls,
		// and the first named call replaces it.
		if (_picks.TryGetValue(id, out var keep) && (keep.Named || !named)) return keep.Pick;
		var pick = choose();
		// Nothing is stored, so choose runs again on the next call.
		if (pick == null) return null;
		_picks[id] = (pick, named);
		return pick;
	}

	/// <summary>How many remotes hold a pick.</summary>
	public int Count => _picks.Count;
}
