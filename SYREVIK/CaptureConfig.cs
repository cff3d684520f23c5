/*
 * Settings for one screen capture: how the base position of the capture area is found, which
 * derived image is wanted, the capture size, the seed pixel for the search and the offset added to
 * what the search finds.
 */
namespace SYREVIK
{
    /// <summary>
    /// 探索方法
    /// </summary>
    public enum BaseType
    {
        [LabeledEnumAttribute("固定")] ClientFixed = 1,         // 固定
        [LabeledEnumAttribute("右上探索")] WebGameStanderd = 2, // 右上探索
        [LabeledEnumAttribute("右上探索２値")] WebGameStanderdBin = 3,   // 右上探索
        [LabeledEnumAttribute("Unity")] UnityWindow = 4,        // Unity
        [LabeledEnumAttribute("右下探索")] WebBottomLeft = 5,   // 右下探索
        [LabeledEnumAttribute("Nox")] NoxWindow = 6,            // Nox
        [LabeledEnumAttribute("BlueStacks")] BlueStacks = 7,        // BlueStacks
    }

    /// <summary>
    /// 画像取得タイプ
    /// </summary>
    public enum SourceImageType
    {
        NONE = 0,
        RGB = 1,
        GRAY = 2,
        BINARY = 3,
        R = 4,
        G = 5,
        B = 6,
        HSV = 7,
        R256 = 8,
        G256 = 9,
        B256 = 10,
        /// <summary>
        /// TRS_R, TRS_G and TRS_B share their values with R256, G256 and B256, so a switch on them
        /// lands in the same cases.
        /// </summary>
        TRS_R = R256,   // ExtraRGBMatchImageの確認先
        TRS_G = G256,
        TRS_B = B256,
        ExtraR = 11,    // 追加画像の作成時ターゲット
        ExtraG = 12,
        ExtraB = 13
    }


    /// <summary>
    /// キャプチャ設定
    /// </summary>
    public class CaptureConfig
    {
        /// <summary>
        /// 探索オフセットポジション
        /// </summary>
        public int Width;
        public int Height;
        /// <summary>
        /// Seed pixel for the base-position search; for UnityWindow it is also the client point
        /// whose window becomes the capture target.
        /// </summary>
        public int searchStartX;
        public int searchStartY;
        public int offsetX;
        public int offsetY;
        public BaseType baseType = BaseType.ClientFixed;
        public SourceImageType imageType = SourceImageType.RGB;
    }
}
