namespace BravetoMnstbpControlWPF.Model
{
    /// <summary>
    /// コマンド情報
    /// </summary>
    public static class CmdInfo
    {
    }
}
