namespace So.Assistant;

/// <summary>
/// What the assistant panel calls: the rule parser turns the typed text into an intent, a help
/// question is answered from the help corpus, everything else by the planner. The fast path
/// answers by rules alone, without the intent model.
/// </summary>
public sealed class AssistantEngine(HelpCorpus help, IIntentModel? model)
{
    public Plan AnswerFast(string text, AssistantView view, bool helpOnly)
    {
        var intent = RuleIntentParser.Parse(text, view, helpOnly);
        return intent.Kind == IntentKind.Help ? help.Answer(intent.Question) : Planner.Make(intent, view);
    }
}
