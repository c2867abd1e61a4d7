/*
 * Gives the four function codes a request to a child can carry, as a byte enum whose values are
 * taken from Constants.FCODE.
 */
namespace TorriVo
{
    /// <summary>
    /// 子機へのリクエストのファンクションコード(Constants.FCODE と同じ値)
    /// </summary>
    public enum MbCommandCode : byte
    {
        READ_DATA_REGISTER   = Constants.FCODE.FCODE_READ_DATA_REGISTER,
        READ_HOLD_REGISTER   = Constants.FCODE.FCODE_READ_HOLD_REGISTER,
        FORCE_DATA_REGISTER  = Constants.FCODE.FCODE_FORCE_DATA_REGISTER,
        PRESET_HOLD_REGISTER = Constants.FCODE.FCODE_PRESET_HOLD_REGISTER
    }
}
