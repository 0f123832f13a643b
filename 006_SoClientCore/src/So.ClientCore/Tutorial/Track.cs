namespace So.ClientCore.Tutorial;

/// <summary>
/// Something worth saying down the Mentor channel, because something just happened.
///
/// Teaching used to be steps a player sat through. It is mostly not anymore - the galaxy
/// teaches, and the mentor watches and comments. So a lesson is no longer a script of its
/// own: it is a set of these, each listening for a state that already changes for real, and
/// <see cref="Mentor"/> turns each one into something worth reading while it is still true.
///
/// The when is a state, not an event:
///
/// - <b>world</b>: something the galaxy already does ("kind": "launched" | "arrived" |
///   "painted" | "mineable" | "bought" | "built" | "galaxy_plotted", plus "has", or
///   "origin" to say only where it becomes true). Each is the same predicate its own
///   lesson waits on.
/// - <b>setting</b>: the world was changed, including by the player's own fingers
///   ("setting": "field_sweep" | "resource_sweep").
///
/// After each line the mentor <b>waits</b> for the player to go and find out - the point of
/// <c>Held()</c> - and <b>steers</b> with an arrow and a circle while it waits, from a fixed
/// place or where the thing it is about can be found: a body on the map, a ship in the
/// fleet, a module in a shown pocket.
///
/// A track is in the galaxy. The classic track is two topics: that the window is one
/// vocabulary and it has two clocks, and that a moon is the whole bill - everything else it
/// taught is already said where the thing is. The long tutorial is the same topics said at
/// length; so are the stations.
/// </summary>
public sealed record TrackTopic(
    string Id,                        // the lesson's id and storage key
    string Topic,                     // metadata
    string When,                      // "world", below, or "setting" for the world rewritten
    string Say,                       // under the player's own hand, which is everything now
    string? After = null,             // after a lesson's own id: not ready until the topics
                                      // before it are
    string? Where = null,             // tell them here, once: a body name, "earth",
    string? Tile = null,              // "start", "camera". Several, comma separated -
                                      // where the thing begins is not where it ends,
                                      // and a steer is one body at a time
    string? Origin = null,
    string? Show = null,
    string? Scenario = null);         // a scenario of its own - the starter kit's one question wants none
