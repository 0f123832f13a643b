using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.UI;

namespace So.Client;

/// What the void did to a ship, as a card rather than chat: boons short and plain -
/// "void-ablated shield (+10%)" - then the kept lines, shown big and plain.
internal sealed class VoidCard
{
   private int _seen = -1;
   private string? _detail;

   public static readonly uint Edge = Theme.Rgba(122, 28, 186, 255);

   /// The words, standalone so a test can read them.
   public static string Boon(string code) => code switch
   {
      "shield" => Loc.T("void-ablated shield (+10%)"),
      "armour" => Loc.T("void-ablated armour (+10%)"),
      _ => "",
   };

   /// Detail has the shape "boon|weapons|crew|again"; the fourth part is "again" on a repeat visit.
   public static (string Title, IReadOnlyList<string> Lines) Text(string detail)
   {
      // Missing parts are not an error. A short or empty detail gives no boon and zero weapons and
      // crew.
      var parts = detail.Split('|');
      var boon = Boon(parts.ElementAtOrDefault(0) ?? "");
      var weapons = int.TryParse(parts.ElementAtOrDefault(1), out var w) ? w : 0;
      var crew = int.TryParse(parts.ElementAtOrDefault(2), out var c) ? c : 0;
      // Only the exact word "again" in the fourth part picks the repeat card.
      if (parts.ElementAtOrDefault(3) == "again")
         return (Loc.T("THE BLACK HOLE LET YOU GO AGAIN"), new[]
         {
            Loc.T("The void already knows this hull. It did not change it twice."),
            Loc.F("It took what was new: {0} guns, {1} crew.", weapons, crew),
         });
      // A lost boon still leaves an empty line here; Draw drops empty lines before wrapping.
      return (Loc.T("THE BLACK HOLE LET YOU GO"), new[]
      {
         Loc.T("One ship in a hundred comes back out. Yours did, and it came back wrong."),
         Loc.F("Void guns: {0}, bound to their sockets, 10% harder. Remove one and it comes apart.", weapons),
         Loc.F("Crew the dark has changed: {0}. Bound to this ship; let one go and they die.", crew),
         boon.Length > 0 ? Loc.F("And {0}.", boon) : "",
      });
   }

   /// Step from the game view's notices.
   public void Step(So.ClientCore.GameClient online)
   {
      // HazardNotices works as a counter: the last notice is read once each time it changes.
      // Starting _seen at -1 makes the first Step read whatever notice is already there.
      if (online.HazardNotices == _seen)
         return;
      _seen = online.HazardNotices;
      // Any other notice code leaves the current card as it is.
      if (online.LastHazardNotice is { Code: HazardNoticeCode.VoidTouched } notice)
         _detail = notice.Detail;
   }

   /// Test entry point: show a card directly.
   public void Show(string detail) => _detail = detail;

   public bool Showing => _detail != null;

   /// Draw into ctx. <paramref name="within"/> is the game area's rect.
   public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, UiRect? within = null)
   {
      if (_detail == null)
         return;
      var s = ui.Scale;
      var (text, lines) = Text(_detail);
      var area = within ?? new UiRect(0, 0, ui.Width, ui.Height);
      // At most 640 scaled px wide, and always 16 scaled px short of the area on each side.
      var w = MathF.Min(640 * s, area.W - 32 * s);
      float pad = 18 * s;
      var wrapped = lines.Where(l => l.Length > 0)
         .SelectMany(l => body.Wrap(l, w - 2 * pad)).ToList();
      // Top pad, title, a 10 gap, the wrapped lines, a 14 gap, the 28-high button, then the bottom
      // pad. At scale 1 with a 24 title, 18 body and 3 lines, that is 18 + 24 + 10 + 54 + 14 + 28
      // + 18 = 166.
      float h = pad + title.LineHeight + 10 * s + wrapped.Count * body.LineHeight + 14 * s + 28 * s + pad;
      var card = new UiRect(MathF.Round(area.X + (area.W - w) / 2),
         MathF.Round(area.Y + MathF.Max(12 * s, area.H * (within is null ? 0.3f : 0.5f) - h / 2)), w, h);
      ui.Panel(card, 6 * s, Edge);
      ui.Block(card);
      ui.Draw.Rect(new UiRect(card.X, card.Y, card.W, 3 * s), Edge);
      float y = card.Y + pad;
      ui.Label(title, card.X + pad, y, text, Theme.Text);
      y += title.LineHeight + 10 * s;
      foreach (var l in wrapped)
      {
         ui.Label(body, card.X + pad, y, l, Theme.TextDim);
         y += body.LineHeight;
      }
      var close = Loc.T("Got it");
      float bw = small.Measure(close) + 28 * s;
      // "Got it" means the same as Escape, to a sighted person: announce it as the close button (C027).
      if (ui.Named(Loc.T("Close the black hole card")).Button("void.card.close",
            new UiRect(card.Right - pad - bw, card.Bottom - pad - 28 * s, bw, 28 * s), close, small, 5 * s))
         _detail = null;
   }
}
