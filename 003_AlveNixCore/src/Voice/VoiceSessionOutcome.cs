namespace AlveNix.Core.Voice
{
    /// <summary>
    /// 完整的一輪語音指令分析結果 — 無論成功、失敗或取消。
    /// </summary>
    public sealed record VoiceSessionOutcome(
        VoiceOutcomeKind Kind,
        string? Transcript = null,
        VoiceIntent? Intent = null,
        string? Language = null,
        VoiceFailureReason? FailureReason = null,
        string? Message = null,
        bool ResolvedByAi = false,
        double AudioSeconds = 0);
}
