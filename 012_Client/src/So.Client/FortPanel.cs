using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// One command a fort window offered: the label to show and the thing it sends.
/// </summary>
/// <param name="Kind">The command ordered.</param>
/// <param name="Label">The text on the button.</param>
/// <param name="FortId">A structure to answer for, or 0.</param>
/// <param name="BodyId">A body, or 0.</param>
/// <param name="GateId">A gate, or 0.</param>
/// <param name="Size">Small or large.</param>
/// <param name="Item">A module or ore item.</param>
/// <param name="Quantity">A quantity.</param>
/// <param name="FromFund">True to spend the governing faction's fund.</param>
/// <param name="Slot">A jump-gate ordered-list slot, 0 to append.</param>
/// <param name="Target">The line a responses command changes.</param>
/// <param name="HoldFire">The answer when the asked answer is 'hold fire'.</param>
/// <param name="On">The answer to an on/off question.</param>
internal sealed record FortAct(FortCommandCode Kind, string Label, uint FortId = 0, uint BodyId = 0, uint GateId = 0,
    FortSizeCode Size = FortSizeCode.Watchpost, string Item = "", double Quantity = 0, bool FromFund = false, int Slot = 0,
    FortTargetCode Target = FortTargetCode.HostileEnemy, bool HoldFire = false, bool On = false)
{
    /// <summary>Sends this command.</summary>
    public Guid Send(GameClient online) => online.Fort(Kind, FortId, BodyId, GateId, Size, Item, Quantity, FromFund, Slot, Target, HoldFire, On);
}
