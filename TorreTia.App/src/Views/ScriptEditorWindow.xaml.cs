/*
 * Hosts a WPF text editor for mSL script files with open, save, find/replace, go-to-line, parse
 * validation and an optional reload callback. Loads run asynchronously through LoadFileAsync,
 * where a cancellation source and a generation counter let only the newest request update the
 * editor. Every programmatic text swap sets _suppressDirtyTracking so that TextChanged refreshes
 * the caret position without marking the script dirty. Commands that would discard edits (New,
 * Open, closing) first go through ConfirmSaveIfDirty, and all outcomes are reported in the status
 * bar through ShowStatus and HideStatus.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTia.App.Services;
using TorreTia.Scripting;
using Microsoft.Win32;
using Wpf = System.Windows.Controls;

namespace TorreTia.App.Views
{
    public partial class ScriptEditorWindow : Window
    {
        // New scripts and recently edited configurations should stay small. A
        // bounded read prevents an accidental huge file or stalled source from
        // filling the app process' memory while the editor is opening.
        private const long MaxScriptBytes = 8L * 1024 * 1024;

        /// <summary>
        /// Path of the file shown in the editor, or null for an untitled script; it is set only
        /// after a load or a write succeeds.
        /// </summary>
        private string? _currentFilePath;
        private readonly Action? _reloadScripts;
        /// <summary>
        /// True once the user has edited text since the last load, save or New; it drives the
        /// asterisk in the title and the unsaved-changes prompt.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// While true, EditorBox_TextChanged still updates the position display but leaves _isDirty
        /// alone; it is always reset in a finally block.
        /// </summary>
        private bool _suppressDirtyTracking;
        /// <summary>
        /// Becomes true after the first close is confirmed, so later Closing events do not ask
        /// again.
        /// </summary>
        private bool _allowClose;
        private readonly int? _initialLine;
        private readonly string? _initialOpenPath;
        /// <summary>
        /// Cancellation source of the load in flight, or null when none is running; a newer load or
        /// closing the window cancels it.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        /// <summary>
        /// Incremented by each load and by OnClosed, so a read that finishes late can tell it is no
        /// longer current.
        /// </summary>
        private int _loadGeneration;
        private bool _isClosed;

        /// <summary>
        /// The initial file is not read here; it is deferred to the Loaded event, and only if the
        /// path exists when the window is built.
        /// </summary>
        public ScriptEditorWindow(string? openPath = null, Action? reloadScripts = null, int? initialLine = null)
        {
            InitializeComponent();
            // Window placement is attached under the key "ScriptEditor".
            WindowPlacementService.Attach(this, "ScriptEditor");
            _reloadScripts = reloadScripts;
            _initialLine = initialLine;
            _initialOpenPath = openPath;
            UpdateTitle();
            // Fills the position text for the empty editor, e.g. "Ln 1, Col 1".
            UpdatePosition();
            if (openPath != null && File.Exists(openPath))
                Loaded += ScriptEditorWindow_Loaded;
        }

        private void ScriptEditorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the initial load runs at most once even if Loaded is raised
            // again.
            Loaded -= ScriptEditorWindow_Loaded;
            // A file opened earlier, including by the caller, wins over the
            // initial path captured during construction.
            if (_currentFilePath != null || string.IsNullOrWhiteSpace(_initialOpenPath)) return;
            // The task is handed to TaskReliability.Observe instead of awaited, because this is a
            // void event handler.
            TaskReliability.Observe(LoadFileAsync(_initialOpenPath, _initialLine),
                "Script Editor initial file load");
        }

        private void UpdateTitle()
        {
            // The status name and window title show " *" while unsaved edits exist, e.g.
            // "myscript.mrc *".
            var name = _currentFilePath == null ? "(untitled)" : Path.GetFileName(_currentFilePath);
            FileNameText.Text = _isDirty ? name + " *" : name;
            Title = _isDirty ? "Script Editor *" : "Script Editor";
        }

        /// <summary>
        /// Fires for typing and for programmatic Text changes alike; the suppress flag is what
        /// tells them apart.
        /// </summary>
        private void EditorBox_TextChanged(object sender, Wpf.TextChangedEventArgs e)
        {
            UpdatePosition();
            if (_suppressDirtyTracking) return;
            _isDirty = true;
            UpdateTitle();
        }

        private void EditorBox_SelectionChanged(object sender, RoutedEventArgs e) => UpdatePosition();

        private void UpdatePosition()
        {
            // Returns early if either named element is not yet assigned, which can happen when
            // this runs before InitializeComponent has connected them.
            if (PositionText == null || EditorBox is null) return;
            // The caret index is clamped into the text so the line lookup always gets a valid
            // index.
            var index = Math.Clamp(EditorBox.CaretIndex, 0, EditorBox.Text.Length);
            var line = EditorBox.GetLineIndexFromCharacterIndex(index);
            if (line < 0) line = 0;
            var first = EditorBox.GetCharacterIndexFromLineIndex(line);
            if (first < 0) first = 0;
            var selection = EditorBox.SelectionLength > 0 ? $"   Sel {EditorBox.SelectionLength}" : "";
            // Line and column are one-based. Example: caret at index 12 on line index 1, which
            // starts at index 8, shows "Ln 2, Col 5"; with five characters selected it appends "
            // Sel 5".
            PositionText.Text = $"Ln {line + 1}, Col {index - first + 1}{selection}";
        }

        #region Find & Replace / Go To Line

        private void Find_Click(object sender, RoutedEventArgs e) => ShowFindReplace(false);
        private void Replace_Click(object sender, RoutedEventArgs e) => ShowFindReplace(true);
        private void GoToLine_Click(object sender, RoutedEventArgs e) => ShowGoToLine();

        private void ShowGoToLine()
        {
            // The go-to bar and the find/replace bar are never shown together; opening one
            // collapses the other.
            FindReplaceBar.Visibility = Visibility.Collapsed;
            GoToBar.Visibility = Visibility.Visible;
            // An empty editor still reports one line, so the hint reads "1–1" rather than "1–0".
            GoToLineHint.Text = $"1–{Math.Max(1, EditorBox.LineCount)}";
            // Prefills the box with the caret's current one-based line, selected so typing
            // replaces it.
            var current = Math.Max(1, EditorBox.GetLineIndexFromCharacterIndex(
                Math.Clamp(EditorBox.CaretIndex, 0, EditorBox.Text.Length)) + 1);
            GoToLineBox.Text = current.ToString();
            GoToLineBox.Focus();
            GoToLineBox.SelectAll();
        }

        private void CloseGoToLine_Click(object sender, RoutedEventArgs e)
        {
            GoToBar.Visibility = Visibility.Collapsed;
            EditorBox.Focus();
        }

        private bool NavigateToLine(int line)
        {
            // Rejects line numbers outside 1..LineCount and returns false without moving the
            // caret.
            if (line < 1 || line > Math.Max(1, EditorBox.LineCount)) return false;
            var index = EditorBox.GetCharacterIndexFromLineIndex(line - 1);
            // If the character index cannot be resolved, the caret falls back to the end of the
            // text.
            if (index < 0) index = EditorBox.Text.Length;
            EditorBox.Focus();
            // A zero-length selection places the caret at the start of the target line.
            EditorBox.Select(index, 0);
            EditorBox.ScrollToLine(line - 1);
            // Select does not always raise SelectionChanged, so the position display is refreshed
            // explicitly.
            UpdatePosition();
            return true;
        }

        private void GoToLineNow_Click(object sender, RoutedEventArgs e)
        {
            // Invalid or out-of-range input keeps the bar open and reselects the text so the user
            // can retype.
            if (!int.TryParse(GoToLineBox.Text.Trim(), out var line) || line < 1 ||
                line > Math.Max(1, EditorBox.LineCount))
            {
                ShowStatus($"Enter a line from 1 to {Math.Max(1, EditorBox.LineCount)}.", isError: true);
                GoToLineBox.Focus();
                GoToLineBox.SelectAll();
                return;
            }

            NavigateToLine(line);
            GoToBar.Visibility = Visibility.Collapsed;
            HideStatus();
        }

        private void GoToLineBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Enter in the line box behaves like the Go button, and the key is marked handled so
            // the TextBox does not process it further.
            GoToLineNow_Click(sender, e);
            e.Handled = true;
        }

        private void ShowFindReplace(bool showReplace)
        {
            FindReplaceBar.Visibility = Visibility.Visible;
            ReplacePanel.Visibility = showReplace ? Visibility.Visible : Visibility.Collapsed;
            // The current selection seeds the search text only when the find box is empty, so an
            // existing query is kept.
            if (string.IsNullOrEmpty(FindBox.Text) && EditorBox.SelectionLength > 0)
                FindBox.Text = EditorBox.SelectedText;
            FindBox.Focus();
            FindBox.SelectAll();
        }

        private void CloseFind_Click(object sender, RoutedEventArgs e)
        {
            FindReplaceBar.Visibility = Visibility.Collapsed;
            EditorBox.Focus();
        }

        /// <summary>
        /// Both modes compare ordinally; unchecked Match Case only ignores case, not culture rules.
        /// </summary>
        private System.StringComparison FindComparison =>
            MatchCaseBox.IsChecked == true ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;

        /// <summary>Select the next match after the caret, wrapping to the top.</summary>
        private bool FindNext()
        {
            var needle = FindBox.Text;
            if (string.IsNullOrEmpty(needle))
            {
                ShowStatus("Enter text to find.", isError: true);
                FindBox.Focus();
                return false;
            }
            // The search starts just after the current selection, so repeated calls step through
            // matches. Example: in "abcabc" with "abc" selected at 0, the search starts at 3 and
            // selects the second match.
            var start = Math.Min(EditorBox.SelectionStart + EditorBox.SelectionLength, EditorBox.Text.Length);
            var index = EditorBox.Text.IndexOf(needle, start, FindComparison);
            var wrapped = false;
            // When nothing is found after the caret, the search restarts from 0; if the first
            // search already began at 0 there is nothing new to scan, so no retry is made. In the
            // example above, a third call starts at 6, finds nothing, and wraps back to index 0.
            if (index < 0 && start > 0)
            {
                index = EditorBox.Text.IndexOf(needle, 0, FindComparison);
                wrapped = index >= 0;
            }
            if (index < 0)
            {
                ShowStatus("Could not find '" + needle + "'.", isError: true);
                return false;
            }
            EditorBox.Focus();
            EditorBox.Select(index, needle.Length);
            // Scrolls the match into view; a negative line index is clamped to 0.
            EditorBox.ScrollToLine(Math.Max(0, EditorBox.GetLineIndexFromCharacterIndex(index)));
            if (wrapped) ShowStatus("Find wrapped to the start of the file.", isError: false);
            else HideStatus();
            return true;
        }

        private void FindNext_Click(object sender, RoutedEventArgs e) => FindNext();

        private void ReplaceOne_Click(object sender, RoutedEventArgs e)
        {
            var needle = FindBox.Text;
            if (string.IsNullOrEmpty(needle)) return;
            // A selection that already equals the needle under the current case rule is replaced
            // directly; otherwise FindNext selects the next match, and if none exists it has
            // already shown the status and nothing is replaced.
            if (!string.Equals(EditorBox.SelectedText, needle, FindComparison) && !FindNext()) return;
            // Replacing through SelectedText raises TextChanged without suppression, so the script
            // becomes dirty.
            EditorBox.SelectedText = ReplaceBox.Text;
            // The caret now sits after the inserted text, so this search moves to the following
            // match and does not re-match inside the replacement.
            FindNext();
        }

        private void ReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            var needle = FindBox.Text;
            if (string.IsNullOrEmpty(needle))
            {
                ShowStatus("Enter text to replace.", isError: true);
                return;
            }
            var count = 0;
            var position = 0;
            // Counts non-overlapping matches, the same way string.Replace consumes them. Example:
            // "aaaa" with "aa" finds index 0, then index 2, then position 4 ends the loop, giving
            // a count of 2.
            while (position <= EditorBox.Text.Length - needle.Length)
            {
                var found = EditorBox.Text.IndexOf(needle, position, FindComparison);
                if (found < 0) break;
                count++;
                position = found + needle.Length;
            }
            if (count == 0)
            {
                ShowStatus("Could not find '" + needle + "'.", isError: true);
                return;
            }
            // The whole text is replaced in one assignment, so this counts as a normal edit and
            // marks the script dirty.
            EditorBox.Text = EditorBox.Text.Replace(needle, ReplaceBox.Text, FindComparison);
            ShowStatus($"Replaced {count} occurrence{(count == 1 ? "" : "s")}.", isError: false);
        }

        private void FindBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            FindNext();
            e.Handled = true;
        }

        private void ReplaceBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            ReplaceOne_Click(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Handled in the preview phase on the window, so shortcuts are seen before the focused
        /// TextBox handles the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var ctrl = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control);
            var shift = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift);
            // Ctrl+G, Ctrl+F and Ctrl+H match whether or not Shift is also held.
            if (ctrl && e.Key == System.Windows.Input.Key.G)
            {
                ShowGoToLine();
                e.Handled = true;
            }
            else if (ctrl && e.Key == System.Windows.Input.Key.F)
            {
                ShowFindReplace(false);
                e.Handled = true;
            }
            else if (ctrl && e.Key == System.Windows.Input.Key.H)
            {
                ShowFindReplace(true);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.F3)
            {
                // F3 only opens the find bar the first time; while it is visible, F3 repeats the
                // search.
                if (FindReplaceBar.Visibility != Visibility.Visible) ShowFindReplace(false);
                else FindNext();
                e.Handled = true;
            }
            else if (ctrl && shift && e.Key == System.Windows.Input.Key.S)
            {
                // Save As — the conventional second binding.
                SaveAs();
                // The Ctrl+Shift+S branch must stay before the plain Ctrl+S branch, because the
                // Ctrl+S test also matches when Shift is held.
                e.Handled = true;
            }
            else if (ctrl && e.Key == System.Windows.Input.Key.S)
            {
                SaveCurrent();
                e.Handled = true;
            }
            else if (ctrl && shift && e.Key == System.Windows.Input.Key.R)
            {
                // Ctrl+Shift+R runs the same parse, save and reload path as the toolbar command.
                SaveReload_Click(sender, e);
                e.Handled = true;
            }
            else if (ctrl && e.Key == System.Windows.Input.Key.Enter)
            {
                Validate_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape && GoToBar.Visibility == Visibility.Visible)
            {
                // With both bars considered, Escape closes the go-to bar first; the find bar is
                // checked only when the go-to bar is not visible.
                GoToBar.Visibility = Visibility.Collapsed;
                EditorBox.Focus();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape && FindReplaceBar.Visibility == Visibility.Visible)
            {
                FindReplaceBar.Visibility = Visibility.Collapsed;
                EditorBox.Focus();
                e.Handled = true;
            }
        }

        #endregion

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled prompt or a failed save leaves the current script untouched.
            if (!ConfirmSaveIfDirty()) return;
            _suppressDirtyTracking = true;
            // Clearing the text is programmatic, so dirty tracking is suppressed; finally restores
            // the flag even if the setter throws.
            try { EditorBox.Text = ""; }
            finally { _suppressDirtyTracking = false; }
            _currentFilePath = null;
            _isDirty = false;
            HideStatus();
            UpdateTitle();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmSaveIfDirty()) return;
            try
            {
                // The scripts folder is created so the dialog can open inside it even on first
                // use.
                Directory.CreateDirectory(ScriptManager.ScriptsFolder);
                var dialog = new OpenFileDialog
                {
                    InitialDirectory = ScriptManager.ScriptsFolder,
                    Filter = "mSL scripts (*.mrc;*.txt)|*.mrc;*.txt|All files (*.*)|*.*"
                };
                // A cancelled dialog returns without changing anything; the prompt above has
                // already run by then.
                if (dialog.ShowDialog(this) != true) return;
                TaskReliability.Observe(LoadFileAsync(dialog.FileName),
                    "Script Editor file load");
            }
            catch (Exception ex)
            {
                // Folder creation and the file dialog are outside LoadFileAsync;
                // show the failure without letting an exception leave a command.
                ShowStatus("Could not open the scripts folder or file picker: " + ex.Message, isError: true);
            }
        }

        private async System.Threading.Tasks.Task LoadFileAsync(string path, int? navigateToLine = null)
        {
            // Once the window has closed, no new read is started.
            if (_isClosed) return;

            // A newly selected or initial file supersedes any earlier one.
            // Cancellation bounds waiting for the OS read, and the generation
            // check below also ignores a read that completes just before the
            // cancellation reaches its observation points.
            _loadCts?.Cancel();
            // Both the local copy and the field hold the same source, so later checks can tell
            // whether this load is still the newest one.
            var cts = _loadCts = new CancellationTokenSource();
            var generation = ++_loadGeneration;
            // The status is shown before any await, so the user sees feedback while the read is
            // pending.
            ShowStatus("Loading " + Path.GetFileName(path) + "...", isError: false);
            try
            {
                // A missing or unreadable path throws here and is reported by the general catch
                // below.
                var info = new FileInfo(path);
                // Refuse what the editor cannot safely display directly; logs
                // and user data can be larger than any reasonable script.
                if (info.Length > MaxScriptBytes)
                    throw new InvalidDataException(
                        "This script is larger than 8 MB and was not opened in the in-app editor.");

                // The byte limit is passed again to the read, because the file can grow between
                // the length check and the read.
                var text = await JsonFileSafety.ReadAllTextWithRetryBoundedAsync(path, MaxScriptBytes, cts.Token);

                // Any of these means a newer load or closing the window has superseded this one.
                // Example: open A (generation 1), then B (generation 2); if A finishes after B
                // starts, 1 != 2 and A's text is discarded.
                if (_isClosed || cts.IsCancellationRequested || generation != _loadGeneration ||
                    !ReferenceEquals(_loadCts, cts))
                    return;

                _suppressDirtyTracking = true;
                // Loaded text replaces the editor content without marking it dirty.
                try { EditorBox.Text = text; }
                finally { _suppressDirtyTracking = false; }
                _currentFilePath = path;
                _isDirty = false;
                HideStatus();
                UpdateTitle();
                UpdatePosition();
                // Only a positive line number requested by the caller is navigated to, and only
                // after the text is in place.
                if (navigateToLine is > 0)
                    NavigateToLine(navigateToLine.Value);
            }
            catch (OperationCanceledException)
            {
                // Deliberately leave the editor alone — the newest request won.
            }
            catch (Exception ex)
            {
                // Errors are shown only for the current load, so a failure from a superseded read
                // does not overwrite the newer status.
                if (!_isClosed && !cts.IsCancellationRequested && generation == _loadGeneration)
                    ShowStatus("Couldn't open this file: " + ex.Message, isError: true);
            }
            finally
            {
                // The field is cleared only if no newer load has replaced it; each load disposes
                // only its own source.
                if (ReferenceEquals(_loadCts, cts))
                    _loadCts = null;
                cts.Dispose();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Marks the window closed and bumps the generation, so any load still awaiting will
            // discard its result.
            _isClosed = true;
            _loadGeneration++;
            _loadCts?.Cancel();
            base.OnClosed(e);
        }

        private void Save_Click(object sender, RoutedEventArgs e) => SaveCurrent();
        private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveAs();

        /// <summary>Save to the current file, prompting with Save As for an untitled script.</summary>
        private bool SaveCurrent()
        {
            // An untitled script goes through Save As, so a cancelled dialog makes this return
            // false.
            if (_currentFilePath == null) return SaveAs();
            return SaveTo(_currentFilePath);
        }

        /// <summary>Prompt for a location and save there — works for untitled and existing scripts, matching the editor's Save As button.</summary>
        private bool SaveAs()
        {
            try
            {
                Directory.CreateDirectory(ScriptManager.ScriptsFolder);
                var dialog = new SaveFileDialog
                {
                    InitialDirectory = ScriptManager.ScriptsFolder,
                    FileName = _currentFilePath == null ? "myscript.mrc" : Path.GetFileName(_currentFilePath),
                    Filter = "mSL script (*.mrc)|*.mrc|Text file (*.txt)|*.txt"
                };
                // A cancelled dialog returns false, which callers such as ConfirmSaveIfDirty treat
                // as a reason to abort.
                if (dialog.ShowDialog(this) != true) return false;
                return SaveTo(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowStatus("Save As failed: " + ex.Message, isError: true);
                return false;
            }
        }

        private bool SaveTo(string path)
        {
            try
            {
                // The path and clean state are taken only after the write succeeds; on failure the
                // previous path and dirty flag are kept.
                JsonFileSafety.WriteAllTextAtomic(path, EditorBox.Text);
                _currentFilePath = path;
                _isDirty = false;
                UpdateTitle();
                ShowStatus("Saved to " + Path.GetFileName(path) + ".", isError: false);
                return true;
            }
            catch (Exception ex)
            {
                ShowStatus("Save failed: " + ex.Message, isError: true);
                return false;
            }
        }

        private void SaveReload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parse before saving. A malformed mSL file should be reported
                // without first writing a broken commands or events script.
                var parsed = ScriptParser.Parse(EditorBox.Text);
                // Saving may open a Save As dialog; if it is cancelled or fails, SaveTo or SaveAs
                // has already set any status and no reload runs.
                if (!SaveCurrent()) return;
                // Without a reload callback, the file is only saved and the user is told how to
                // load it.
                if (_reloadScripts == null)
                    ShowStatus($"Saved and validated - {parsed.Aliases.Count} alias{(parsed.Aliases.Count == 1 ? "" : "es")}, {parsed.Events.Count} event handler{(parsed.Events.Count == 1 ? "" : "s")}. Open Script Manager and choose Reload All to load it.", isError: false);
                else
                {
                    // Exceptions from the callback are caught by the general handler and reported
                    // as a reload failure.
                    _reloadScripts();
                    ShowStatus($"Saved and reloaded - {parsed.Aliases.Count} alias{(parsed.Aliases.Count == 1 ? "" : "es")}, {parsed.Events.Count} event handler{(parsed.Events.Count == 1 ? "" : "s")}.", isError: false);
                }
            }
            catch (ScriptParseException ex)
            {
                ShowStatus("Not reloaded - fix this parse error first: " + ex.Message, isError: true);
            }
            catch (Exception ex)
            {
                ShowStatus("Reload failed: " + ex.Message, isError: true);
            }
        }

        private void Validate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only parses the text; nothing is saved or reloaded.
                var parsed = ScriptParser.Parse(EditorBox.Text);
                ShowStatus($"Looks good - {parsed.Aliases.Count} alias{(parsed.Aliases.Count == 1 ? "" : "es")}, {parsed.Events.Count} event handler{(parsed.Events.Count == 1 ? "" : "s")}.", isError: false);
            }
            catch (ScriptParseException ex)
            {
                ShowStatus("Error: " + ex.Message, isError: true);
            }
        }

        private void AiAssist_Click(object sender, RoutedEventArgs e)
        {
            // The generator runs as a modal dialog owned by this window.
            var dialog = new AiScriptGeneratorWindow { Owner = this };
            if (dialog.ShowDialog() != true) return;
            var generated = dialog.GeneratedScript;
            // An accepted dialog that produced no script leaves the editor as it is.
            if (generated == null) return;

            // Empty editor: just drop it in. Content already present: ask.
            if (EditorBox.Text.Trim().Length == 0)
            {
                // Assigning Text without suppression marks the inserted script as an unsaved edit.
                EditorBox.Text = generated;
            }
            else
            {
                var answer = System.Windows.MessageBox.Show(this,
                    "Replace the current editor content with the generated script? Choose No to insert it at the end instead.",
                    "TorreTia", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
                if (answer == System.Windows.MessageBoxResult.Cancel) return;
                // Yes replaces the content; No appends after trimming trailing whitespace and
                // adding a blank line between the two parts.
                EditorBox.Text = answer == System.Windows.MessageBoxResult.Yes
                    ? generated
                    : EditorBox.Text.TrimEnd() + "\r\n\r\n" + generated;
            }
            // Any earlier status refers to the old content, so it is hidden.
            HideStatus();
        }

        /// <summary>Returns false if the user cancelled (abort close).</summary>
        private bool ConfirmSaveIfDirty()
        {
            if (!_isDirty) return true;
            var answer = System.Windows.MessageBox.Show(this,
                "This script has unsaved changes. Save them first?",
                "TorreTia Script Editor",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Yes returns whether the save actually succeeded, No discards the edits, and Cancel
            // or closing the prompt aborts.
            return answer switch
            {
                MessageBoxResult.Yes => SaveCurrent(),
                MessageBoxResult.No => true,
                _ => false
            };
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The prompt runs only for the first close request; once confirmed, later Closing
            // events pass straight through.
            if (!_allowClose && !ConfirmSaveIfDirty())
            {
                e.Cancel = true;
                return;
            }
            _allowClose = true;
            base.OnClosing(e);
        }

        private void ShowStatus(string text, bool isError)
        {
            StatusBar.Visibility = Visibility.Visible;
            StatusText.Text = text;
            // Errors use a fixed reddish brush; other messages use the AccentBrush resource.
            StatusText.Foreground = isError
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 108, 108))
                : (Brush)FindResource("AccentBrush");
        }

        private void HideStatus()
        {
            // Collapsing the bar leaves the old message text in place until the next ShowStatus.
            StatusBar.Visibility = Visibility.Collapsed;
        }
    }
}
