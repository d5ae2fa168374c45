/*
 * Prompts the operator for a kill or ban reason: a preset list is loaded from the saved store (or
 * defaults on failure), filtered by a search box, and clicking a preset copies it into the
 * editable reason box. OK stores the trimmed text in ResultReason and closes with DialogResult
 * true. The preset editor can be opened from here, after which the list is reloaded without losing
 * typed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class IrcOperReasonWindow : Window
{
    public enum ReasonKind { Kill, Ban }
    public string ResultReason { get; private set; } = "";
    private readonly ReasonKind _kind; private List<string> _allPresets = new(); private bool _updatingPresets;
    /// <summary>
    /// Presets are loaded before the initial value is written, and the Loaded handler focuses the
    /// reason box with its text selected when prefilled, otherwise the search box.
    /// </summary>
    public IrcOperReasonWindow(string title, ReasonKind kind, string initialValue = "") { InitializeComponent(); WindowPlacementService.Attach(this,"IrcOperReason"); Title=title; _kind=kind; HeadingText.Text=kind==ReasonKind.Kill?"Kill reason (including K-LINE presets)":"Ban / K-LINE reason"; ReloadPresets(); ReasonBox.Text=initialValue??""; Loaded+=(_,_)=>{if(ReasonBox.Text.Length>0){ReasonBox.Focus();ReasonBox.SelectAll();}else PresetSearchBox.Focus();}; }
    /// <summary>
    /// When the saved store can't be read, the built-in defaults are shown instead and a warning is
    /// displayed, so the window still opens.
    /// </summary>
    private void ReloadPresets(){try{_allPresets=OperReasonPresets.Load(_kind);ApplyPresetFilter("");}catch(Exception ex){_allPresets=OperReasonPresets.Defaults(_kind);ApplyPresetFilter("");MessageBox.Show(this,"Couldn't load saved reason presets: "+ex.Message+"\nThe defaults will be shown.","TorreTia",MessageBoxButton.OK,MessageBoxImage.Warning);}}
    /// <summary>
    /// _updatingPresets stays set while ItemsSource is replaced and selection cleared, so
    /// PresetBox_SelectionChanged ignores those changes and leaves the reason box untouched. A
    /// blank or whitespace search shows every preset; otherwise a case-insensitive substring match
    /// is used.
    /// </summary>
    private void ApplyPresetFilter(string search){_updatingPresets=true;try{var r=string.IsNullOrWhiteSpace(search)? _allPresets:_allPresets.Where(x=>x.Contains(search.Trim(),StringComparison.OrdinalIgnoreCase)).ToList();PresetBox.ItemsSource=r.ToList();PresetBox.SelectedIndex=-1;NoPresetMatches.Visibility=r.Count==0?Visibility.Visible:Visibility.Collapsed;}finally{_updatingPresets=false;}}
    /// <summary>
    /// The null checks skip the TextChanged that can fire while the XAML is still loading, before
    /// these named fields are assigned.
    /// </summary>
    private void PresetSearchBox_TextChanged(object sender,TextChangedEventArgs e){if(PresetBox!=null&&NoPresetMatches!=null)ApplyPresetFilter(PresetSearchBox.Text);}
    /// <summary>
    /// ReloadPresets resets the filter to empty, so the current search is applied again and the
    /// typed reason is put back after the reload.
    /// </summary>
    private void ManageReasons_Click(object sender,RoutedEventArgs e){var dialog=new OperReasonPresetEditor(_kind){Owner=this}; if(dialog.ShowDialog()==true){var text=ReasonBox.Text;ReloadPresets();ApplyPresetFilter(PresetSearchBox.Text);PresetBox.SelectedIndex=-1;ReasonBox.Text=text;}}
    private void PresetBox_SelectionChanged(object sender,SelectionChangedEventArgs e){if(_updatingPresets)return;if(PresetBox.SelectedItem is string r){ReasonBox.Text=r;ReasonBox.Focus();ReasonBox.CaretIndex=ReasonBox.Text.Length;}}
    private void Ok_Click(object sender,RoutedEventArgs e){var r=ReasonBox.Text.Trim();if(r.Length==0){MessageBox.Show(this,"Reason can't be empty.","TorreTia",MessageBoxButton.OK,MessageBoxImage.Warning);return;}ResultReason=r;DialogResult=true;}
    private void Cancel_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
    /// <summary>
    /// Enter submits the same way as OK, including the empty-reason check.
    /// </summary>
    private void ReasonBox_KeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter)Ok_Click(sender,e);}
}
