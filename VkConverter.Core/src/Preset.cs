namespace VkConverter.Core;

/// <summary>変換の仕方（VK の仕様に合わせたプリセット）</summary>
public enum PresetKind
{
    /// <summary>VK の仕様に合わせた決まった設定</summary>
    Vk01,

    /// <summary>設定欄を開いて手で決める</summary>
    Custom,
}

/// <summary>
/// How a picture of a different shape is made to fill the output frame.
/// </summary>
public enum FitMode
{
    /// <summary>余分を切り落とす</summary>
    Crop,

    /// <summary>黒で縮める</summary>
    Fit,
}

/// <summary>
/// Auto follows the video's size and rotation; the other two force the output orientation.
/// </summary>
public enum OrientationMode
{
    /// <summary>動画の向きに合わせる</summary>
    Auto,
    Portrait,
    Landscape,
}
