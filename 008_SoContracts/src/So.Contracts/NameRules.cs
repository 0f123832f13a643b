using System.Text;

namespace So.Contracts;

/// <summary>
/// The name normal form: names compare and show in NFC.
/// </summary>
public static class NameRules
{
    /// <summary>
    /// Already-normalised names come back as the same instance, with no new string allocated.
    /// </summary>
    public static string Nfc(string name) =>
        name.IsNormalized(NormalizationForm.FormC) ? name : name.Normalize(NormalizationForm.FormC);
}
