/*
 * Maps each text register to its grant name, research ceiling, LP per text and label. Any register
 * not listed, such as Everyday, falls to the default arm.
 */
namespace So.Sim.Languages;

/// <summary>
/// Text registers: each has its own research ceiling and LP per text.
/// </summary>
public static class Registers
{
    public static string Grant(TextRegister r) => r switch
    {
        TextRegister.Formal => "lang.register.formal",
        TextRegister.Trade => "lang.register.trade",
        TextRegister.Ritual => "lang.register.ritual",
        _ => "",
    };

    /// <summary>
    /// StartStudy and Research award nothing once permanent comprehension reaches this value; for
    /// example, everyday texts stop at 55.
    /// </summary>
    public static double Ceiling(TextRegister r) => r switch
    {
        TextRegister.Formal => 75,
        TextRegister.Trade => 90,
        TextRegister.Ritual => 100,
        _ => 55,
    };

    public static double TextLp(TextRegister r) => r switch
    {
        TextRegister.Formal => 850,
        TextRegister.Trade => 1250,
        TextRegister.Ritual => 1650,
        _ => 300,
    };

    public static string Label(TextRegister r) => r switch
    {
        TextRegister.Formal => "formal register",
        TextRegister.Trade => "trade register",
        TextRegister.Ritual => "ritual register",
        _ => "everyday",
    };
}
