using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace CylaRex.Views;

/// <summary>
/// Tile row for the home carousel. Index drives the chip reference, the chapter numeral
/// and the two-digit item number.
/// </summary>
public class HomeTile : INotifyPropertyChanged
{
    public string Title { get; init; } = "";
    public string Code { get; init; } = "";
    public string Glyph { get; init; } = "";
    public Color Tint { get; init; } = Colors.White;
    public Color TintSoft { get; init; } = Colors.Black;
    public string Route { get; init; } = "";
    public string Badge { get; init; } = "";

    private string _subtitle = "";
    public string Subtitle
    {
        get => _subtitle;
        set { if (_subtitle == value) return; _subtitle = value; Raise(); }
    }

    /// <summary>
    /// Badge is init-only, so HasBadge never changes and needs no notification.
    /// </summary>
    public bool HasBadge => !string.IsNullOrEmpty(Badge);

    private int _index;
    public int Index
    {
        get => _index;
        set
        {
            if (_index == value) return;
            _index = value;
            // ChipRef, ChapterNum and ItemNo are computed from Index and have no setters of their
            // own, so their change notifications must be raised here or bound views keep showing
            // the old index.
            Raise(); Raise(nameof(ChipRef)); Raise(nameof(ChapterNum)); Raise(nameof(ItemNo));
        }
    }

    private bool _wide;
    /// <summary>Hero tiles span the full row; standard tiles go two per line.</summary>
    public bool Wide
    {
        get => _wide;
        set { if (_wide == value) return; _wide = value; Raise(); Raise(nameof(Basis)); }
    }
    /// <summary>
    /// A relative basis of 1 fills the whole row, and 0.5 fits two tiles per line.
    /// </summary>
    public FlexBasis Basis => Wide ? new FlexBasis(1f, isRelative: true)
                                   : new FlexBasis(0.5f, isRelative: true);

    public string ChipRef    => $"U{Index} · {Code}";
    /// <summary>
    /// Index % 10 keeps the offset in 0..9, so each index maps onto one of the ten consecutive
    /// digit characters starting at U+0660; index 13 gives the same character as 3. A negative
    /// index gives a negative remainder and falls outside that run.
    /// </summary>
    public string ChapterNum => ((char)('\u0660' + Index % 10)).ToString();
    /// <summary>
    /// Pads to at least two digits: 7 becomes "07", while 123 stays "123".
    /// </summary>
    public string ItemNo     => Index.ToString("00");

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// One section in the home deck: its identity (glyph, accent colours, code) and its tiles.
/// </summary>
public class HomeSection
{
    public string Ref { get; init; } = "";
    public string Title { get; init; } = "";
    public string Code { get; init; } = "";
    public string Kind { get; init; } = "circuit";
    public string Glyph { get; init; } = "";
    public Color Accent { get; init; } = Colors.White;
    public Color AccentSoft { get; init; } = Colors.Black;
    public Color AccentBody { get; init; } = Colors.Black;
    public ObservableCollection<HomeTile> Rows { get; init; } = new();
}
