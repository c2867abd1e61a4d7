/*
 * Parser states: framing steps from header through length, data, checksum, footer and line feed,
 * plus the data-part steps.
 */
namespace BravetoMnstbpControlWPF.Model
{
    /// <summary>
    /// パーサの種類
    /// </summary>
    enum STAT_PARSE_MSG_HEAD
    {
        WAIT_HEADER_H, WAIT_HEADER_L, WAIT_PACK_LEN_H, WAIT_PACK_LEN_L, WAIT_DATA_PART, WAIT_CHECKSUM, WAIT_FOOTER, WAIT_LINE_FEED
    }
    enum STAT_PARSE_DATA_PART { WAIT_ID, WAIT_CMD_CODE, WAIT_DATA }

}
