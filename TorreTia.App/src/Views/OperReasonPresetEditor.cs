/*
 * Keeps the operator's kill and ban reason presets in a single JSON file under the user's
 * application-data folder and provides a dialog for editing one kind. Loading a kill list merges
 * the stored kill and ban lists. Saving first reads the existing file so the other kind's list is
 * kept. The editor works on an in-memory copy and writes it out only when Save is pressed.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json; using System.Windows; using System.Windows.Controls;

namespace TorreTia.App.Views;
internal static class OperReasonPresets
{
    /// <summary>
    /// Used whenever a kind has no stored list, and as the fallback when the file can't be read.
    /// </summary>
    private static readonly string[] InitialReasons={"[exp/nvpn] Clones, ban evasion, flooding and harassment","[Exp/Trojan] You are infected, please remove and you can rejoin"};
    private static string FilePath=>System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"TorreTia","oper-reason-presets.json");
    /// <summary>
    /// Returns a new copy of the built-in reasons each time, so callers may change it; the kind
    /// argument does not affect the result.
    /// </summary>
    public static List<string> Defaults(IrcOperReasonWindow.ReasonKind kind)=>new(InitialReasons);
    /// <summary>
    /// Both lists are nullable; a missing list in the JSON means that kind has never been saved.
    /// </summary>
    private sealed class Store{public List<string>? Kill{get;set;} public List<string>? Ban{get;set;}}
    /// <summary>
    /// A missing file gives an empty store, so Load returns the defaults. A file that deserializes
    /// to null throws InvalidDataException, which callers catch and answer with Defaults.
    /// </summary>
    private static Store ReadStore()=>System.IO.File.Exists(FilePath)?(JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(FilePath))??throw new System.IO.InvalidDataException("The preset file contains no usable data.")):new();
    /// <summary>
    /// For Kill, the stored kill list is followed by the ban list, each replaced by the defaults
    /// when absent. Blanks are dropped and case-insensitive duplicates removed, keeping the first.
    /// For example, Kill ["Flood"] with no Ban gives "Flood" followed by the two defaults.
    /// </summary>
    public static List<string> Load(IrcOperReasonWindow.ReasonKind kind){var store=ReadStore();IEnumerable<string> reasons=kind==IrcOperReasonWindow.ReasonKind.Kill?(store.Kill??new List<string>(InitialReasons)).Concat(store.Ban??new List<string>(InitialReasons)):store.Ban??new List<string>(InitialReasons);return reasons.Where(reason=>!string.IsNullOrWhiteSpace(reason)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();}
    /// <summary>
    /// The JSON is written to a .tmp file and then moved over the real file, so an interrupted
    /// write doesn't truncate the existing presets. The finally block removes the temp file if the
    /// move didn't happen. Exceptions propagate to the caller.
    /// </summary>
    public static void Save(IrcOperReasonWindow.ReasonKind kind,IEnumerable<string> reasons){var store=ReadStore();var saved=reasons.ToList();if(kind==IrcOperReasonWindow.ReasonKind.Kill)store.Kill=saved;else store.Ban=saved;System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);var temp=FilePath+".tmp";try{System.IO.File.WriteAllText(temp,JsonSerializer.Serialize(store,new JsonSerializerOptions{WriteIndented=true}));System.IO.File.Move(temp,FilePath,overwrite:true);}finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}}
}

internal sealed class OperReasonPresetEditor:Window
{
    /// <summary>
    /// _reasons is the working copy bound to _list; only Save_Click writes it to disk.
    /// </summary>
    private readonly IrcOperReasonWindow.ReasonKind _kind; private readonly System.Collections.ObjectModel.ObservableCollection<string> _reasons=new(); private readonly ListBox _list=new(){MinHeight=190}; private readonly TextBox _text=new(){MinHeight=48,TextWrapping=TextWrapping.Wrap};
    public OperReasonPresetEditor(IrcOperReasonWindow.ReasonKind kind)
    {
        // The two brushes are looked up from application resources with FindResource, which throws
        // if they are missing.
        _kind=kind;Title=kind==IrcOperReasonWindow.ReasonKind.Kill?"Manage KILL reasons (K-LINE reasons are also available)":"Manage K-LINE / ban reasons";Width=620;Height=460;MinWidth=480;MinHeight=380;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=(System.Windows.Media.Brush)Application.Current.FindResource("AppBackground");Foreground=(System.Windows.Media.Brush)Application.Current.FindResource("AppForeground");
        var root=new DockPanel{Margin=new Thickness(16)};Content=root;
        // Bottom-docked children stack upward in the order added, so the action row ends up below
        // the editor panel. The list, added last without a dock, fills the remaining space.
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);actions.Children.Add(Button("Cancel",(_,_)=>DialogResult=false));actions.Children.Add(Button("Save reasons",Save_Click));
        var heading=new TextBlock{Text="Select a preset to edit or remove it. Type a new reason to add it.\nChanges are saved locally and do not send any IRC commands.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);
        var editor=new StackPanel{Margin=new Thickness(0,12,0,14)};DockPanel.SetDock(editor,Dock.Bottom);root.Children.Add(editor);editor.Children.Add(new TextBlock{Text="Reason",Margin=new Thickness(0,0,0,5)});editor.Children.Add(_text);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,0)};buttons.Children.Add(Button("Add",(_,_)=>AddReason()));buttons.Children.Add(Button("Replace selected",(_,_)=>ReplaceReason()));buttons.Children.Add(Button("Remove selected",(_,_)=>RemoveReason()));editor.Children.Add(buttons);
        // Selecting a preset copies it into the text box so that it can be edited and then
        // replaced.
        _list.ItemsSource=_reasons;_list.SelectionChanged+=(_,_)=>{if(_list.SelectedItem is string reason)_text.Text=reason;};root.Children.Add(_list);
        // If reading fails, the editor starts from the defaults and shows a warning; saving then
        // overwrites the stored list for this kind.
        try{foreach(var reason in OperReasonPresets.Load(kind))_reasons.Add(reason);}catch(Exception ex){foreach(var reason in OperReasonPresets.Defaults(kind))_reasons.Add(reason);MessageBox.Show(this,"Could not read presets: "+ex.Message,"TorreTia",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }
    /// <summary>
    /// Shared factory that gives every button the same padding and right margin.
    /// </summary>
    private static Button Button(string label,RoutedEventHandler click){var button=new Button{Content=label,Padding=new Thickness(10,5,10,5),Margin=new Thickness(0,0,8,0)};button.Click+=click;return button;}
    /// <summary>
    /// Trims the text, then accepts 1 to 250 characters with no line breaks; otherwise it shows a
    /// warning and returns null so the caller stops.
    /// </summary>
    private string? ValidReason(){var value=_text.Text.Trim();if(value.Length==0||value.Length>250||value.Contains('\r')||value.Contains('\n')){MessageBox.Show(this,"Enter a single-line reason between 1 and 250 characters.","TorreTia",MessageBoxButton.OK,MessageBoxImage.Warning);return null;}return value;}
    /// <summary>
    /// excludingIndex lets the selected entry be replaced by a version of itself that differs only
    /// in case, for example "flood" replacing "Flood" at the same index.
    /// </summary>
    private bool IsDuplicate(string value,int excludingIndex=-1)=>_reasons.Where((_,i)=>i!=excludingIndex).Any(r=>string.Equals(r,value,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Adds are capped at 75 entries, and duplicates are rejected case-insensitively. Selecting the
    /// new item copies it back into the text box.
    /// </summary>
    private void AddReason(){var value=ValidReason();if(value==null)return;if(_reasons.Count>=75||IsDuplicate(value)){MessageBox.Show(this,"Reason already exists, or the limit of 75 presets was reached.","TorreTia");return;}_reasons.Add(value);_list.SelectedIndex=_reasons.Count-1;}
    /// <summary>
    /// The selection is set again after the item is swapped, so the replaced entry stays
    /// highlighted.
    /// </summary>
    private void ReplaceReason(){var index=_list.SelectedIndex;if(index<0){MessageBox.Show(this,"Select a reason to replace.","TorreTia");return;}var value=ValidReason();if(value==null)return;if(IsDuplicate(value,index)){MessageBox.Show(this,"That reason is already in the list.","TorreTia");return;}_reasons[index]=value;_list.SelectedIndex=index;}
    private void RemoveReason(){if(_list.SelectedIndex>=0)_reasons.RemoveAt(_list.SelectedIndex);}
    /// <summary>
    /// On success DialogResult true closes the dialog and tells the caller to reload; on failure
    /// the dialog stays open with the unsaved list intact.
    /// </summary>
    private void Save_Click(object sender,RoutedEventArgs e){try{OperReasonPresets.Save(_kind,_reasons);DialogResult=true;}catch(Exception ex){MessageBox.Show(this,"Couldn't save reason presets: "+ex.Message,"TorreTia",MessageBoxButton.OK,MessageBoxImage.Error);}}
}
