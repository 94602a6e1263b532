/*
 * Holds the queue state of one source video: path, name, probe result, per-file quality override,
 * output path, stats, and display text and progress. State is the hub, and changing it raises
 * every derived flag and the label together so bound views stay in step. CanRedo and IsPending
 * also depend on Info, whose plain setter raises nothing, so they update only on the next State
 * change.
 */
using System.IO;
using VkConverter.Core;

namespace VkConverter.ViewModels;

/// <summary>キューに入った 1 本の状態。</summary>
public sealed class FileItem : ObservableObject
{
    private ItemState _state;
    private string _infoText;
    private string _message;
    private double _progress;
    private bool _indeterminate;
    private string _lowerQualityLabel;

    public FileItem(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        _infoText = "";
        _message = "";
        _lowerQualityLabel = "";
    }

    public string Path { get; }
    public string Name { get; }

    public MediaInfo? Info { get; set; }

    /// <summary>この 1 本だけの画質の指定。無ければ全体の指定に従う。</summary>
    public int? QualityOverride { get; set; }

    public string? OutputPath { get; set; }
    public MjpegStats? Stats { get; set; }

    public ItemState State
    {
        get => _state;
        set
        {
            if (!Set(ref _state, value))
                return;
            Raise(nameof(IsConverting));
            Raise(nameof(CanRedo));
            Raise(nameof(IsPending));
            Raise(nameof(IsWarning));
            Raise(nameof(IsError));
            Raise(nameof(StateLabel));
        }
    }

    public bool IsConverting => State == ItemState.Converting;
    public bool IsWarning => State == ItemState.Warning;
    public bool IsError => State == ItemState.Error;
    /// <summary>
    /// Needs probe info. Done, Warning, Error and Canceled items can be redone with Info, while
    /// Probing, Ready and Converting items cannot.
    /// </summary>
    public bool CanRedo => Info is not null
                           && State is ItemState.Done or ItemState.Warning or ItemState.Error or ItemState.Canceled;

    /// <summary>まだ変換していないので、サイズの目安を出せる。</summary>
    public bool IsPending => Info is not null && State is ItemState.Ready or ItemState.Canceled;

    /// <summary>
    /// Canceled, and any state not listed, falls to the last arm.
    /// </summary>
    public string StateLabel => State switch
    {
        ItemState.Probing => "読み込み中",
        ItemState.Ready => "待機中",
        ItemState.Converting => "変換中",
        ItemState.Done => "完成",
        ItemState.Warning => "要確認",
        ItemState.Error => "失敗",
        _ => "取り消し",
    };

    public string InfoText
    {
        get => _infoText;
        set => Set(ref _infoText, value);
    }

    public string Message
    {
        get => _message;
        set
        {
            if (Set(ref _message, value))
                Raise(nameof(HasMessage));
        }
    }

    public bool HasMessage => Message.Length > 0;

    public double Progress
    {
        get => _progress;
        set => Set(ref _progress, value);
    }

    public bool Indeterminate
    {
        get => _indeterminate;
        set => Set(ref _indeterminate, value);
    }

    /// <summary>画質を下げてやり直すための表示。空なら出さない。</summary>
    public string LowerQualityLabel
    {
        get => _lowerQualityLabel;
        set
        {
            // CanLowerQuality is raised only here, since it depends on nothing but this label.
            if (Set(ref _lowerQualityLabel, value))
                Raise(nameof(CanLowerQuality));
        }
    }

    public bool CanLowerQuality => LowerQualityLabel.Length > 0;
}
