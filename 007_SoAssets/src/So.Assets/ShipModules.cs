using System.Numerics;

namespace So.Assets;

/// <summary>
/// Ship module art.
///
/// <para>Each fitted socket binds the art of the socket that offers its module
/// type — the art socket — and draws it displaced by the move
/// <c>Invert(M_art) × M_socket</c>. The module types come from the saved
/// fitting.</para>
/// </summary>
public static class ShipModules
{
    /// <summary>
    /// Plans the art-frame re-assignment. See <see cref="ShipModules"/>.
    /// </summary>
    /// <param name="builtIn">Built-in module art: socket name → art type.</param>
    /// <param name="sockets">Every socket: name + rest transform.</param>
    /// <param name="fit">Saved fitting: fitted socket → module type.</param>
    /// <returns>One placement per fitted socket whose type the ship's art offers — <c>Move</c> is the local transform to draw that module at on that ship.</returns>
    public static List<ModulePlacement> Plan(
        IReadOnlyDictionary<string, string> builtIn,
        IReadOnlyList<ShipSocketDef> sockets,
        IEnumerable<(string Socket, string Type)> fit)
    {
        var moves = new List<ModulePlacement>();
        foreach (var (socket, type) in fit)
        {
            // Socket names match ordinally, and the first of any duplicates wins. A fitted socket
            // the ship lacks yields no placement.
            var at = sockets.FirstOrDefault(s => s.Name == socket);
            if (at is null)
            {
                continue;
            }

            // A relocated art name is always taken from the sockets list, so the First lookup
            // below cannot throw. A singular art transform falls back to the identity, which draws
            // the art unmoved.
            var art = ArtFor(builtIn, sockets, socket, type);
            if (art is null)
            {
                continue;   // the ship offers this module no art
            }

            // In place: the art as stored on this ship (identity). Relocated:
            // the art socket's inverse rest transform times the fitted socket's.
            var move = art == socket
                ? Matrix4x4.Identity
                : Matrix4x4.Invert(sockets.First(s => s.Name == art).Transform, out var inv)
                    ? inv * at.Transform
                    : Matrix4x4.Identity;
            // There is one placement per kept fit entry, in fitting order, so a socket fitted
            // twice gets two.
            moves.Add(new ModulePlacement(socket, type, art, move));
        }

        return moves;
    }

    /// <summary>The art socket a module lands on: its fitted socket, else the first built-in socket of the same type the ship carries.</summary>
    public static string? ArtFor(
        IReadOnlyDictionary<string, string> builtIn,
        IReadOnlyList<ShipSocketDef> sockets,
        string socket,
        string type) =>
        builtIn.TryGetValue(socket, out var own) && own == type
            ? socket
            : sockets.Select(s => s.Name).FirstOrDefault(s => builtIn.TryGetValue(s, out var t) && t == type);

    /// <summary>
    /// True where the fitting is the ship's own — every fitted module already in
    /// place and every built-in socket fitted.
    /// </summary>
    public static bool IsBuiltIn(IReadOnlyDictionary<string, string> builtIn,
        IEnumerable<(string Socket, string Type)> fit)
    {
        var n = 0;
        foreach (var (socket, type) in fit)
        {
            // A fitted socket with no built-in art, or with a different type, makes the fitting
            // non-built-in.
            if (!builtIn.TryGetValue(socket, out var own) || own != type)
            {
                return false;
            }

            n++;
        }

        // The count catches built-in sockets left unfitted. An empty fitting counts as built-in
        // only when the ship has no built-in art.
        return n == builtIn.Count;
    }
}
