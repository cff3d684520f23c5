/*
 * Numbers the ways a clip is evaluated: image matching at a fixed place, by colour, in an area or
 * whole with RGB checks, and directional gauges.
 */
namespace SYREVIK
{
    /// <summary>
    /// 評価方法
    /// </summary>
    public enum ClipEvalType
    {
        /// <summary>
        /// Numbering starts at 1, so an uninitialised value of 0 matches no member.
        /// </summary>
        MatchImageMap = 1,          // 固定位置
        MatchImageMapIfColor = 2,   // 選択された色のみ
        MatchImageArea = 3,         // エリア内探索
        ExtraRGBMatchImage = 4,     // 全体探索 + R G B確認
        GaugeLeftToRight = 5,
        GaugeRightToLeft = 6,
        GaugeLeftToRightWhite = 7,
        GaugeRightToLeftWhite = 8,
        GaugeTopToBottom = 9,
        GaugeTopToBottomWhite = 10,
        GaugeBottomToTop = 11,
        GaugeBottomToTopWhite = 12,
    }
}
