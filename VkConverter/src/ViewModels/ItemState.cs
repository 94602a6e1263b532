/*
 * Steps one list item moves through, from probing to an outcome.
 */
namespace VkConverter.ViewModels;

/// <summary>一覧の 1 本がいまどこまで進んだか。</summary>
public enum ItemState
{
    Probing,
    Ready,
    Converting,
    Done,
    Warning,
    Error,
    Canceled,
}
