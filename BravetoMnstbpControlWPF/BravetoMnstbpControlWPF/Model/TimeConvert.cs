namespace BravetoMnstbpControlWPF.Model
{
    /// <summary>
    /// 時刻情報の変換を行う
    /// </summary>
    public class TimeConvert
    {
    }

    }
