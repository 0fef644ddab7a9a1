/*
 * Tests drive an EditorForm through reflection on its private fields and methods: they click its
 * buttons, call its key handler and read its status and title labels. A 50 ms WinForms timer looks
 * for any visible form other than the one under test. It records that form's title and either
 * hands it to the next queued answer or closes it, so modal message boxes and dialogs cannot stall
 * a test. Each test instance gets its own temporary directory, created in the constructor and
 * deleted with the timer and form in Dispose. Main reaches the application's private entry point
 * so startup can be tested with arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Editor;
using Xunit;

public class EditorFormTests : IDisposable
{
    /// <summary>
    /// Covers both instance and static private members, so Field, Call and Main can all reach them.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A random name under the temp path, so each test class instance writes into its own
    /// directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// A WinForms timer ticks only while a message loop pumps, which happens inside a modal dialog
    /// or Application.Run.
    /// </summary>
    readonly Timer timer = new Timer { Interval = 50 };
    // Each window that opens beside the form under test (a MessageBox, a file dialog, or the
    // form that Main runs) is handed to the next answer, or closed; its title is kept.
    readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
    /// <summary>
    /// Titles in the order seen; tests compare against this to count prompts and error boxes.
    /// </summary>
    readonly List<string> dialogs = new List<string>();
    EditorForm form;

    public EditorFormTests()
    {
        Directory.CreateDirectory(dir);
        timer.Tick += (s, e) =>
        {
            // While the test form is null during Main tests, the form that Main runs is caught
            // here too.
            Form other = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
            if (other == null) return;
            dialogs.Add(other.Text);
            // Answers are used first in, first out, one per detected window; a window an answer
            // leaves open is recorded again on the next tick.
            if (answers.Count > 0) answers.Dequeue()(other);
            else other.Close();
        };
        timer.Start();
    }

    /// <summary>
    /// The timer is disposed first, so no tick can touch a form that is being disposed.
    /// </summary>
    public void Dispose()
    {
        timer.Dispose();
        if (form != null) form.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Show rather than ShowDialog keeps the test in control; the timer skips this form because it
    /// equals form.
    /// </summary>
    void Start(string file)
    {
        form = new EditorForm(file);
        form.Show();
    }

    string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A wrong name makes GetField return null, so GetValue throws and the test fails.
    /// </summary>
    static T Field<T>(Form f, string name) { return (T)typeof(EditorForm).GetField(name, Private).GetValue(f); }
    T Field<T>(string name) { return Field<T>(form, name); }
    object Call(string method, params object[] args) { return typeof(EditorForm).GetMethod(method, Private).Invoke(form, args); }
    TextBox Box { get { return Field<TextBox>("textBox"); } }
    string Status { get { return Field<Label>("labelStatus").Text; } }
    string Editing { get { return Field<Label>("labelEditing").Text; } }
    void Click(string button) { Field<Button>(button).PerformClick(); }
    /// <summary>
    /// Invokes the private handler directly with a null sender instead of raising real key events.
    /// </summary>
    void Key(Keys key) { Call("EditorForm_KeyDown", null, new KeyEventArgs(key)); }
    /// <summary>
    /// Only fills the search box and regex box; nothing runs until a button or key is used.
    /// </summary>
    void Search(string search, bool regex) { Field<TextBox>("tbSearch").Text = search; Field<CheckBox>("cbRegex").Checked = regex; }

    /// <summary>
    /// Wrapping args in an object array passes the string array as Main's single parameter rather
    /// than spreading it.
    /// </summary>
    static void Main(params string[] args)
    {
        typeof(EditorForm).Assembly.GetType("Editor.Program").GetMethod("Main", Private).Invoke(null, new object[] { args });
    }

    [Fact]
    public void Start_WithoutArgumentIsUntitled_WithFileOpensItsFullPath()
    {
        var seen = new List<string>();
        // Reads the labels of the form that Main runs, then closes it so Application.Run ends and
        // Main returns.
        Action<Form> look = f => { seen.Add(Field<Label>(f, "labelEditing").Text + "|" + Field<Label>(f, "labelStatus").Text); f.Close(); };
        answers.Enqueue(look);
        answers.Enqueue(look);
        string path = Write("a.txt", "x");
        string cwd = Environment.CurrentDirectory;
        // With the current directory set to dir, the relative "a.txt" resolves to path through
        // Path.GetFullPath; finally restores it.
        Environment.CurrentDirectory = dir;
        try { Main(); Main("a.txt"); }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal(new[] { "Editing <new0>|Ready", "Editing a.txt|Loaded " + path }, seen);
    }

    [Fact]
    public void Start_WithFileThatCannotOpen_ShowsErrorAndEndsWithoutRunning()
    {
        // The constructor's error box, titled "Load", should be the only window, since Main
        // returns before Application.Run.
        Main(Path.Combine(dir, "missing.txt"));
        Assert.Equal(new[] { "Load" }, dialogs);
    }

    [Fact]
    public void New_EmptiesDocument_NumberAdvancesOnlyWhenTextWasDiscarded()
    {
        Start(Write("a.txt", "x"));
        // Discarding "x" moves the number to <new1>; the second Ctrl+N on empty text keeps <new1>.
        Click("buttNew");
        Assert.Equal("", Box.Text);
        Assert.Equal("Editing <new1>", Editing);
        Key(Keys.Control | Keys.N);
        Assert.Equal("Editing <new1>", Editing);
        Assert.Equal("Ready", Status);
    }

    [Fact]
    public void Open_DroppedFile_ShowsCrlfWithoutNuls()
    {
        Start(null);
        string path = Write("b.txt", "a\nb\0c\r\n");
        // Input "a\nb\0c\r\n" is expected as "a\r\nbc\r\n": the bare LF becomes CRLF and the NUL
        // is dropped.
        Call("textBox_DragDrop", null, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
        Assert.Equal("a\r\nbc\r\n", Box.Text);
        Assert.Equal("Loaded " + path, Status);
        Assert.Equal("Editing b.txt", Editing);
    }

    [Fact]
    public void Save_FileOfThisMachine_CtrlSWritesWithoutDialog_F5Reloads()
    {
        string path = Write("notes.txt", "one");
        Start(path);
        Assert.Equal("Editing notes.txt", Editing);
        Box.AppendText(" two");
        // The empty dialogs check at the end shows that Ctrl+S and F5 open no window.
        Key(Keys.Control | Keys.S);
        Assert.Equal("one two", File.ReadAllText(path));
        Assert.Equal("Saved to " + path, Status);
        Assert.Equal("Editing notes.txt", Editing);
        File.WriteAllText(path, "from disk");
        Key(Keys.F5);
        Assert.Equal("from disk", Box.Text);
        Assert.Empty(dialogs);
    }

    [Fact]
    public void SaveAs_WritesTheNameGivenInTheDialog()
    {
        Start(Write("a.txt", "text"));
        // The answer finds the file-name combo box by its current text, renames it and presses
        // Save.
        answers.Enqueue(d =>
        {
            d.Controls.OfType<ComboBox>().First(c => c.Text == "a.txt").Text = "b.txt";
            d.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
        });
        Click("buttSaveas");
        string path = Path.Combine(dir, "b.txt");
        Assert.Equal("text", File.ReadAllText(path));
        Assert.Equal("Saved to " + path, Status);
        Assert.Equal("Editing b.txt", Editing);
    }

    [Fact]
    public void ModifiedMark_ShownOnEdit_CancelInPromptOrInSaveAsAfterYesKeepsText_ClearedOnReturnToSavedText()
    {
        Start(Write("a.txt", "abc"));
        Box.AppendText("d");
        Assert.Equal("Editing a.txt*", Editing);
        Assert.Equal(System.Drawing.Color.Red, Field<Label>("labelEditing").ForeColor);
        // One prompt titled "Editor" appears; the timer closes it unanswered, and the text stays
        // "abcd".
        Key(Keys.Control | Keys.N);
        Assert.Equal(new[] { "Editor" }, dialogs);
        Assert.Equal("abcd", Box.Text);
        Box.Text = "abc";
        Assert.Equal("Editing a.txt", Editing);
        Assert.Equal(System.Drawing.Color.Black, Field<Label>("labelEditing").ForeColor);
        Click("buttNew");
        Box.Text = "x";
        // Yes on the prompt leads to a third window, which the timer closes, so "x" survives.
        answers.Enqueue(d => d.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
        Key(Keys.Control | Keys.N);
        Assert.Equal(3, dialogs.Count);
        Assert.Equal("x", Box.Text);
    }

    [Fact]
    public void FindNext_Plain_ButtonF3AndCtrlF_WrapsToStart()
    {
        Start(Write("a.txt", "one two one"));
        Search("one", false);
        // In "one two one", Find hits 0, F3 hits 8, and Ctrl+F wraps back to 0 and selects 3
        // characters.
        Click("buttFind");
        Assert.Equal("Found @ 0", Status);
        Key(Keys.F3);
        Assert.Equal("Found @ 8", Status);
        Key(Keys.Control | Keys.F);
        Assert.Equal("Wrapped search!", Status);
        Assert.Equal(0, Box.SelectionStart);
        Assert.Equal(3, Box.SelectionLength);
    }

    [Fact]
    public void FindNext_Regex_IndexAfterSelectionIsShiftedBack()
    {
        Start(Write("a.txt", "ab ab"));
        Search("a.", true);
        // In "ab ab", "a." matches at 0, then at 3, with length 2.
        Key(Keys.F3);
        Key(Keys.F3);
        Assert.Equal("Found @ 3", Status);
        Assert.Equal(2, Box.SelectionLength);
    }

    [Fact]
    public void ReplaceAll_Plain_CountsWithoutOverlap_SearchEmptiedByEscapesIsNotFound()
    {
        Start(Write("a.txt", "aaaa"));
        Search("aa", false);
        Field<TextBox>("tbReplace").Text = "b";
        // "aaaa" holds two non-overlapping "aa" matches, which gives "bb".
        Click("buttRpl");
        Assert.Equal("bb", Box.Text);
        Assert.Equal("Replaced 2 occurances.", Status);
        // The search is a backslash and "r" typed as text; the status must be not found.
        Search("\\r", false);
        Click("buttRpl");
        Assert.Equal("Search string not found", Status);
    }

    [Fact]
    public void ReplaceAll_Regex_InsertsReplacementLiterally_WithOptions()
    {
        Start(Write("a.txt", "axbax"));
        Search("(A)X", true);
        Field<CheckBox>("cbRgxIgnoreCase").Checked = true;
        Field<TextBox>("tbReplace").Text = "[$1]\\n";
        // "(A)X" ignoring case matches "ax" twice; "$1" stays literal and "\n" becomes CRLF.
        Click("buttRpl");
        Assert.Equal("[$1]\r\nb[$1]\r\n", Box.Text);
        Assert.Equal("Replaced 2 occurances.", Status);
    }

    [Fact]
    public void SearchAndReplace_Guards()
    {
        // Guards in order: empty text, empty search for find and replace, replacement equal to
        // search, and not found with wrapping off, which alone opens a "Search" box.
        Start(null);
        Search("a", false);
        Click("buttFind");
        Assert.Equal("Enter some text, first...", Status);
        Box.Text = "abc";
        Search("", false);
        Click("buttFind");
        Assert.Equal("Enter a search string, first...", Status);
        Click("buttRpl");
        Assert.Equal("Enter a search string, first...", Status);
        Search("b", false);
        Field<TextBox>("tbReplace").Text = "b";
        Click("buttRpl");
        Assert.Equal("This operation is pointless.", Status);
        Field<CheckBox>("cbSrchWrap").Checked = false;
        Search("z", false);
        Click("buttFind");
        Assert.Equal("Search string not found", Status);
        Assert.Equal(new[] { "Search" }, dialogs);
    }

    [Fact]
    public void ParseEscape_NewlineBecomesCrlfBeforeCrIsDropped_AndUnicode()
    {
        Assert.Equal("a\tb\r\nc\0A", Call("ParseEscape", "a\\tb\\r\\nc\\0\\u0041"));
    }

    [Fact]
    public void CheckBoxes_WordWrapAndRegexOptionsPanel()
    {
        Start(null);
        // Setting the checkboxes from code must still update the text box and the regex options
        // panel.
        Field<CheckBox>("cbWordWrap").Checked = false;
        Assert.False(Box.WordWrap);
        Field<CheckBox>("cbRegex").Checked = false;
        Assert.False(Field<Panel>("panelRgxOpts").Enabled);
    }
}
