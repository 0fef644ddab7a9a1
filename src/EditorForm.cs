using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Editor
{
    public class EditorForm : Form
    {
        private System.Windows.Forms.Button buttRpl;
        private System.Windows.Forms.Button buttFind;
        private System.Windows.Forms.CheckBox cbRegex;
        private System.Windows.Forms.TextBox tbSearch;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbReplace;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox;
        private System.Windows.Forms.CheckBox cbSrchWrap;
        private System.Windows.Forms.Label labelEditing;
        private System.Windows.Forms.Button buttNew;
        private System.Windows.Forms.Button buttLoad;
        private System.Windows.Forms.Button buttSave;
        private System.Windows.Forms.Button buttSaveas;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.CheckBox cbRgxMultiline;
        private System.Windows.Forms.Panel panelRgxOpts;
        private System.Windows.Forms.CheckBox cbRgxIgnoreCase;
        private System.Windows.Forms.CheckBox cbRgxECMA;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.CheckBox cbWordWrap;

        /// <summary>
        /// Backs Saved. It starts true, so the NewFile call made by the constructor passes its
        /// prompt without asking.
        /// </summary>
        bool _saved = true;
        /// <summary>
        /// Number used in untitled names such as new0.txt. NewFile raises it only when it clears
        /// non-empty text, so pressing New on an empty box keeps the same name.
        /// </summary>
        int NewDocNr = 0;
        /// <summary>
        /// Holds either a rooted path or an untitled name from NewFile. FileExists tells the two
        /// apart by whether the path is rooted, not by checking the disk.
        /// </summary>
        string Filename = "";
        /// <summary>
        /// Hash of the text as last loaded, saved or reset. Because textBox_TextChanged compares
        /// against it, editing the text back to its saved form clears the unsaved mark.
        /// </summary>
        int OrigTextHash = 0;

        string Status
        {
            get { return labelStatus.Text; }
            set { labelStatus.Text = value; }
        }

        bool Saved
        {
            get
            {
                return _saved;
            }
            set
            {
                _saved = value;
                // "Editing" label: a real path shows only its file name; an untitled name such as
                // "new2.txt" shows as "<new2>". Filename must contain a dot whenever FileExists is
                // false, or Substring throws.
                this.labelEditing.Text = "Editing " + (FileExists ? Path.GetFileName(Filename) : "<" + Filename.Substring(0, Filename.LastIndexOf(".")) + ">");
                // Unsaved state shows in red with a trailing star, e.g. "Editing a.txt*".
                if (value) this.labelEditing.ForeColor = Color.Black;
                else
                {
                    this.labelEditing.ForeColor = Color.Red;
                    this.labelEditing.Text += "*";
                }
            }
        }

        bool FileExists
        {
            get
            {
                // A path counts as on disk only if it is rooted, as "C:\a.txt" or "/tmp/a.txt" are.
                // The untitled names built in NewFile never are.
                return Path.IsPathRooted(this.Filename);
            }
        }

        string ContentText
        {
            get { return textBox.Text; }
            // Replaces the whole text by selecting all and pasting over it, after normalising
            // newlines, then leaves the caret at offset 0.
            set
            {
                textBox.SelectAll();
                textBox.Paste(FixNewlines(value));
                ScrollToTop();
            }
        }

        private void NewFile()
        {
            // PromptDYWTS returns true when the file was not saved and the user did not discard it,
            // which aborts the operation.
            if (PromptDYWTS()) return;
            // For example, with new0.txt holding typed text, New gives new1.txt, but New on an
            // already empty box stays at new0.txt.
            if (!String.IsNullOrEmpty(textBox.Text)) { this.textBox.Clear(); NewDocNr++; }
            // Clearing undo and taking the hash of the empty box makes the fresh document count as
            // saved.
            textBox.ClearUndo();
            OrigTextHash = ContentText.GetHashCode();
            // The name has no directory, so FileExists is false and Save goes to Save As. The dot
            // in ".txt" is where the Saved setter cuts the name for the label.
            Filename = "new" + NewDocNr + ".txt";
            Status = "Ready";
            Saved = true;
        }

        private void LoadFile()
        {
            // Only a file on disk is preselected in the dialog; an untitled name is not offered.
            if (!FileExists) openFileDialog.FileName = "";
            else openFileDialog.FileName = Filename;
            if (openFileDialog.ShowDialog() != DialogResult.OK) return;
            // The unsaved-changes question comes after the file is picked, inside LoadFromFile.
            LoadFromFile(openFileDialog.FileName);
        }

        private void SaveFile()
        {
            // An untitled document has no path to write to, so it goes through the Save As dialog.
            if (!FileExists)
            {
                SaveAs();
            }
            else
                SaveToFile(Filename);
        }

        /// <summary>
        /// Returns false when the prompt aborts or reading fails, and leaves Filename and the hash
        /// untouched in that case. On success the file becomes the current document and counts as
        /// saved.
        /// </summary>
        private bool LoadFromFile(String fileName)
        {
            if (PromptDYWTS()) return false;
            try
            {
                Status = "Opening...";
                String oldText = ContentText;
                // Newlines become \r\n and NUL characters are removed before the text is shown.
                String str = FixNewlines(File.ReadAllText(fileName)).Replace("\0", "");
                this.textBox.Text = str;
                // If the box does not keep the text at its full length, the old text is put back
                // and the thrown error is reported by the catch below, which returns false.
                if (textBox.Text.Length != str.Length) { this.textBox.Text = oldText; throw new Exception("tried to load a binary file! (expected " + str.Length + ", got " + ContentText.Length + ")"); }
            }
            catch (Exception ex)
            {
                Status = "Failed to open file";
                MessageBox.Show(this, "Failed to open file: " + ex.Message, "Load", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            finally
            {
                // This runs after both success and failure, but not after a prompt abort, which
                // returns before the try.
                ScrollToTop();
                textBox.ClearUndo();
            }
            // Setting Text above fired TextChanged against the old hash. Taking the new hash and
            // setting Saved here corrects the mark.
            OrigTextHash = ContentText.GetHashCode();
            Filename = fileName;
            Status = "Loaded " + fileName;
            Saved = true;
            textBox.Focus();
            return true;
        }

        /// <summary>
        /// Filename and the hash change only after a successful write. A failed write shows the
        /// error and then opens Save As, so another path can be chosen.
        /// </summary>
        private void SaveToFile(String fileName)
        {
            try
            {
                Status = "Saving file...";
                // The text is written as it stands in the box, with \r\n newlines, using the
                // default UTF-8 encoding of File.WriteAllText.
                File.WriteAllText(fileName, ContentText);
            }
            catch (Exception ex)
            {
                Status = "Failed to save file";
                MessageBox.Show(this, "Failed to save file: " + ex.Message, "Save", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                // If Save As succeeds, it calls back into this method with the new path. If it is
                // cancelled, Saved stays false, which PromptDYWTS reads as an abort.
                SaveAs();
                return;
            }
            Filename = fileName;
            OrigTextHash = ContentText.GetHashCode();
            Status = "Saved to " + fileName;
            Saved = true;
        }

        private void SaveAs()
        {
            // The dialog starts at the current name, whether that is a full path or an untitled
            // name such as new0.txt. Cancelling changes nothing.
            saveFileDialog.FileName = Filename;
            if (saveFileDialog.ShowDialog() != DialogResult.OK) return;
            SaveToFile(saveFileDialog.FileName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls and wires the click and checkbox handlers. The status
        /// text is set through the Status property, which works because labelStatus is created
        /// first.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditorForm));
            this.buttRpl = new System.Windows.Forms.Button();
            this.buttFind = new System.Windows.Forms.Button();
            this.cbRegex = new System.Windows.Forms.CheckBox();
            this.tbSearch = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbReplace = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox = new System.Windows.Forms.TextBox();
            this.cbSrchWrap = new System.Windows.Forms.CheckBox();
            this.labelEditing = new System.Windows.Forms.Label();
            this.buttNew = new System.Windows.Forms.Button();
            this.buttLoad = new System.Windows.Forms.Button();
            this.buttSave = new System.Windows.Forms.Button();
            this.buttSaveas = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.cbRgxMultiline = new System.Windows.Forms.CheckBox();
            this.panelRgxOpts = new System.Windows.Forms.Panel();
            this.cbRgxIgnoreCase = new System.Windows.Forms.CheckBox();
            this.cbRgxECMA = new System.Windows.Forms.CheckBox();
            this.labelStatus = new System.Windows.Forms.Label();
            this.cbWordWrap = new System.Windows.Forms.CheckBox();
            this.panelRgxOpts.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttRpl
            // 
            this.buttRpl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttRpl.Location = new System.Drawing.Point(534, 56);
            this.buttRpl.Name = "buttRpl";
            this.buttRpl.Size = new System.Drawing.Size(71, 23);
            this.buttRpl.TabIndex = 0;
            this.buttRpl.Text = "Replace All";
            this.buttRpl.UseVisualStyleBackColor = true;
            this.buttRpl.Click += new System.EventHandler(this.buttRpl_Click);
            // 
            // buttFind
            // 
            this.buttFind.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttFind.Location = new System.Drawing.Point(534, 27);
            this.buttFind.Name = "buttFind";
            this.buttFind.Size = new System.Drawing.Size(71, 23);
            this.buttFind.TabIndex = 2;
            this.buttFind.Text = "Find Next";
            this.buttFind.UseVisualStyleBackColor = true;
            this.buttFind.Click += new System.EventHandler(this.buttFind_Click);
            // 
            // cbRegex
            // 
            this.cbRegex.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbRegex.AutoSize = true;
            this.cbRegex.Checked = true;
            this.cbRegex.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbRegex.Location = new System.Drawing.Point(614, 27);
            this.cbRegex.Name = "cbRegex";
            this.cbRegex.Size = new System.Drawing.Size(86, 17);
            this.cbRegex.TabIndex = 3;
            this.cbRegex.Text = "Regex mode";
            this.cbRegex.UseVisualStyleBackColor = true;
            this.cbRegex.CheckedChanged += new System.EventHandler(this.cbRegex_CheckedChanged);
            // 
            // tbSearch
            // 
            this.tbSearch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSearch.Location = new System.Drawing.Point(54, 29);
            this.tbSearch.Name = "tbSearch";
            this.tbSearch.Size = new System.Drawing.Size(474, 20);
            this.tbSearch.TabIndex = 4;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 33);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Search:";
            // 
            // tbReplace
            // 
            this.tbReplace.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbReplace.Location = new System.Drawing.Point(54, 58);
            this.tbReplace.Name = "tbReplace";
            this.tbReplace.Size = new System.Drawing.Size(474, 20);
            this.tbReplace.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(2, 61);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(50, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Replace:";
            // 
            // textBox
            // 
            this.textBox.AcceptsReturn = true;
            this.textBox.AcceptsTab = true;
            this.textBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBox.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox.Location = new System.Drawing.Point(2, 82);
            this.textBox.MaxLength = int.MaxValue;
            this.textBox.Multiline = true;
            this.textBox.Name = "textBox";
            this.textBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox.Size = new System.Drawing.Size(788, 366);
            this.textBox.TabIndex = 9;
            this.textBox.TabStop = false;
            // 
            // cbSrchWrap
            // 
            this.cbSrchWrap.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbSrchWrap.AutoSize = true;
            this.cbSrchWrap.Checked = true;
            this.cbSrchWrap.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbSrchWrap.Location = new System.Drawing.Point(701, 27);
            this.cbSrchWrap.Name = "cbSrchWrap";
            this.cbSrchWrap.Size = new System.Drawing.Size(87, 17);
            this.cbSrchWrap.TabIndex = 10;
            this.cbSrchWrap.Text = "Wrap search";
            this.cbSrchWrap.UseVisualStyleBackColor = true;
            // 
            // labelEditing
            // 
            this.labelEditing.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEditing.Location = new System.Drawing.Point(49, 6);
            this.labelEditing.Name = "labelEditing";
            this.labelEditing.Size = new System.Drawing.Size(547, 17);
            this.labelEditing.TabIndex = 11;
            this.labelEditing.Text = "Editing <new>";
            // 
            // buttNew
            // 
            this.buttNew.Location = new System.Drawing.Point(5, 3);
            this.buttNew.Name = "buttNew";
            this.buttNew.Size = new System.Drawing.Size(40, 21);
            this.buttNew.TabIndex = 12;
            this.buttNew.Text = "New";
            this.buttNew.UseVisualStyleBackColor = true;
            this.buttNew.Click += new System.EventHandler(this.buttNew_Click);
            // 
            // buttLoad
            // 
            this.buttLoad.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttLoad.Location = new System.Drawing.Point(602, 3);
            this.buttLoad.Name = "buttLoad";
            this.buttLoad.Size = new System.Drawing.Size(51, 21);
            this.buttLoad.TabIndex = 13;
            this.buttLoad.Text = "Load...";
            this.buttLoad.UseVisualStyleBackColor = true;
            this.buttLoad.Click += new System.EventHandler(this.buttLoad_Click);
            // 
            // buttSave
            // 
            this.buttSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttSave.Location = new System.Drawing.Point(659, 3);
            this.buttSave.Name = "buttSave";
            this.buttSave.Size = new System.Drawing.Size(51, 21);
            this.buttSave.TabIndex = 14;
            this.buttSave.Text = "Save";
            this.buttSave.UseVisualStyleBackColor = true;
            this.buttSave.Click += new System.EventHandler(this.buttSave_Click);
            // 
            // buttSaveas
            // 
            this.buttSaveas.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttSaveas.Location = new System.Drawing.Point(716, 3);
            this.buttSaveas.Name = "buttSaveas";
            this.buttSaveas.Size = new System.Drawing.Size(70, 21);
            this.buttSaveas.TabIndex = 15;
            this.buttSaveas.Text = "Save As...";
            this.buttSaveas.UseVisualStyleBackColor = true;
            this.buttSaveas.Click += new System.EventHandler(this.buttSaveas_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.FileName = "openFileDialog1";
            // 
            // cbRgxMultiline
            // 
            this.cbRgxMultiline.AutoSize = true;
            this.cbRgxMultiline.Location = new System.Drawing.Point(3, 3);
            this.cbRgxMultiline.Name = "cbRgxMultiline";
            this.cbRgxMultiline.Size = new System.Drawing.Size(64, 17);
            this.cbRgxMultiline.TabIndex = 16;
            this.cbRgxMultiline.Text = "Multiline";
            this.cbRgxMultiline.UseVisualStyleBackColor = true;
            // 
            // panelRgxOpts
            // 
            this.panelRgxOpts.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panelRgxOpts.Controls.Add(this.cbRgxIgnoreCase);
            this.panelRgxOpts.Controls.Add(this.cbRgxECMA);
            this.panelRgxOpts.Controls.Add(this.cbRgxMultiline);
            this.panelRgxOpts.Location = new System.Drawing.Point(610, 44);
            this.panelRgxOpts.Name = "panelRgxOpts";
            this.panelRgxOpts.Size = new System.Drawing.Size(173, 38);
            this.panelRgxOpts.TabIndex = 17;
            // 
            // cbRgxIgnoreCase
            // 
            this.cbRgxIgnoreCase.AutoSize = true;
            this.cbRgxIgnoreCase.Location = new System.Drawing.Point(91, 3);
            this.cbRgxIgnoreCase.Name = "cbRgxIgnoreCase";
            this.cbRgxIgnoreCase.Size = new System.Drawing.Size(82, 17);
            this.cbRgxIgnoreCase.TabIndex = 18;
            this.cbRgxIgnoreCase.Text = "Ignore case";
            this.cbRgxIgnoreCase.UseVisualStyleBackColor = true;
            // 
            // cbRgxECMA
            // 
            this.cbRgxECMA.AutoSize = true;
            this.cbRgxECMA.Location = new System.Drawing.Point(3, 21);
            this.cbRgxECMA.Name = "cbRgxECMA";
            this.cbRgxECMA.Size = new System.Drawing.Size(171, 17);
            this.cbRgxECMA.TabIndex = 17;
            this.cbRgxECMA.Text = "JavaScript compatabiility mode";
            this.cbRgxECMA.UseVisualStyleBackColor = true;
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(2, 451);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(38, 13);
            this.labelStatus.TabIndex = 18;
            Status = "Ready";
            // 
            // cbWordWrap
            // 
            this.cbWordWrap.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cbWordWrap.AutoSize = true;
            this.cbWordWrap.Checked = true;
            this.cbWordWrap.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbWordWrap.Location = new System.Drawing.Point(705, 450);
            this.cbWordWrap.Name = "cbWordWrap";
            this.cbWordWrap.Size = new System.Drawing.Size(81, 17);
            this.cbWordWrap.TabIndex = 19;
            this.cbWordWrap.Text = "Word Wrap";
            this.cbWordWrap.UseVisualStyleBackColor = true;
            this.cbWordWrap.CheckedChanged += new System.EventHandler(this.cbWordWrap_CheckedChanged);
            // 
            // EditorForm
            // 
            this.AcceptButton = this.buttFind;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.ClientSize = new System.Drawing.Size(792, 468);
            this.Controls.Add(this.cbWordWrap);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.panelRgxOpts);
            this.Controls.Add(this.buttSaveas);
            this.Controls.Add(this.buttSave);
            this.Controls.Add(this.buttLoad);
            this.Controls.Add(this.buttNew);
            this.Controls.Add(this.labelEditing);
            this.Controls.Add(this.cbSrchWrap);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tbReplace);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbSearch);
            this.Controls.Add(this.cbRegex);
            this.Controls.Add(this.buttFind);
            this.Controls.Add(this.buttRpl);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "EditorForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "IXDENEX QuickEditor v1.0";
            this.panelRgxOpts.ResumeLayout(false);
            this.panelRgxOpts.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Combines the three option boxes into flags and is read again for each search; e.g. with
        /// Multiline and Ignore case checked it gives Multiline | IgnoreCase. The plain-text paths
        /// never read it.
        /// </summary>
        private RegexOptions RgxOptions
        {
            get
            {
                RegexOptions options = RegexOptions.None;
                if (cbRgxMultiline.Checked) options |= RegexOptions.Multiline;
                if (cbRgxIgnoreCase.Checked) options |= RegexOptions.IgnoreCase;
                if (cbRgxECMA.Checked) options |= RegexOptions.ECMAScript;
                return options;
            }
        }

        private void ReplaceAll(string search, string replace)
        {
            if (String.IsNullOrEmpty(ContentText)) { Status = "Enter some text, first..."; return; }
            // The empty check reads the search box directly; the Replace All button passes that
            // same box's text as search.
            if (tbSearch.Text=="") { Status = "Enter a search string, first..."; return; }
            // Equal strings are refused before any escapes are expanded.
            if (search == replace) { Status = "This operation is pointless."; return; }
            Status = "Replacing...";
            // Typed \r escapes are dropped and each typed \n becomes \r\n to match the box's
            // newlines. For example, a\nb becomes a\r\nb, which in regex mode matches a carriage
            // return followed by a line feed.
            search = search.Replace("\\r", "").Replace("\\n", "\\r\\n");
            // In regex mode only the replacement is unescaped, and it is appended as it stands, so
            // $ group references in it are not expanded.
            String realreplace = ParseEscape(replace);
            String oldtext = ContentText;
            // An exception in either mode, such as a malformed pattern, is shown in the message
            // box below. ContentText is set only after the new text is fully built, so on an error
            // the document keeps its old text.
            try {
                if (cbRegex.Checked)
                {
                    Match m = Regex.Match(ContentText, search, RgxOptions);
                    if (!m.Success) { SrchNotFound(); return; }
                    StringBuilder sb = new StringBuilder();
                    int c = 0;
                    int lastend = 0;
                    // Before each match the text since the last match is copied, then the
                    // replacement. For abcab, pattern b and replacement X, this appends a, X, ca,
                    // X and an empty tail, giving aXcaX with c = 2.
                    for (; m.Success; m=m.NextMatch() )
                    {
                        sb.Append(oldtext.Substring(lastend, m.Index - lastend));
                        sb.Append(realreplace);
                        lastend = m.Index + m.Length;
                        c++;
                    }
                    sb.Append(oldtext.Substring(lastend));
                    ContentText = sb.ToString();
                    Status = "Replaced " + c + " occurance" + (c != 1 ? "s" : "") + ".";
                } else
                {
                    // Plain mode also unescapes the search, so \n finds \r\n. Counting first lets
                    // a zero result report not-found without touching the text.
                    String realsearch = ParseEscape(search);
                    int c = CountOccurances(oldtext, realsearch);
                    if (c == 0) { SrchNotFound(); return; }
                    // String.Replace also scans left to right without overlap, so it makes exactly
                    // the c replacements counted above.
                    ContentText = oldtext.Replace(realsearch, realreplace);
                    Status = "Replaced " + c + " occurance" + (c != 1 ? "s" : "") +".";
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "There was an error while searching: " + ex.Message + (cbRegex.Checked ? "\r\n\r\nMake sure your regex syntax is correct." : ""), "Search", MessageBoxButtons.OK, MessageBoxIcon.Hand); }
        }

        /// <summary>
        /// Reached from Ctrl+F, F3 and the Find button. An empty search box is filled from the
        /// selection, so selecting a word and pressing F3 searches for it.
        /// </summary>
        private bool FindNext()
        {
            if ((tbSearch.Text == "") && (textBox.SelectedText != "")) tbSearch.Text = textBox.SelectedText;
            return FindNext(false);
        }

        /// <summary>
        /// Searches forward from the end of the current selection, so repeated calls step past each
        /// hit. With wrapping true the scan starts at 0; that call cannot recurse again, so the
        /// search wraps at most once.
        /// </summary>
        private bool FindNext(bool wrapping)
        {
            if (textBox.Text=="") { Status = "Enter some text, first..."; return false; }
            if (tbSearch.Text == "") { Status = "Enter a search string, first..."; return false; }
            Status = "Searching...";
            textBox.Focus();
            String search = tbSearch.Text.Replace("\\r", "").Replace("\\n", "\\r\\n");
            try
            {
                if (cbRegex.Checked)
                {
                    // The regex sees only the text after the selection, so m.Index is relative to
                    // that tail and the tail's start is added back below. For example, with the
                    // selection at 10 and length 3, a match at 5 in the tail selects from 18.
                    Match m = Regex.Match(wrapping ? textBox.Text : textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength), search, RgxOptions);
                    if (!m.Success)
                    {
                        if (!wrapping && cbSrchWrap.Checked) return FindNext(true);
                        SrchNotFound();
                        return false;
                    }
                    textBox.SelectionStart = (wrapping ? 0 : textBox.SelectionStart + textBox.SelectionLength) + m.Index;
                    textBox.SelectionLength = m.Length;
                } else
                {
                    String realsearch = ParseEscape(search);
                    // Same starting point as the regex branch: 0 when wrapping, otherwise the end
                    // of the selection.
                    int index = ContentText.IndexOf(realsearch, wrapping ? 0 : textBox.SelectionStart + textBox.SelectionLength);
                    if (index != -1)
                    {
                        textBox.SelectionStart = index;
                        textBox.SelectionLength = realsearch.Length;
                    }
                    else
                    {
                        if (!wrapping && cbSrchWrap.Checked) return FindNext(true);
                        SrchNotFound();
                        return false;
                    }
                }
                textBox.ScrollToCaret();
                // After a wrap the status reports the wrap instead of the position.
                if (wrapping) Status = "Wrapped search!";
                else Status = "Found @ " + textBox.SelectionStart;
                return true;
            } catch (Exception ex)
            {
                // Errors such as a bad pattern are shown here and reported to the caller as not
                // found.
                MessageBox.Show(this, "There was an error while searching: " + ex.Message + (cbRegex.Checked ? "\r\n\r\nMake sure your regex syntax is correct." : ""), "Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
        }

        /// <summary>
        /// The parameterless form starts with an untitled document.
        /// </summary>
        public EditorForm() : this(null) { }
        IContainer components = null;
        /// <summary>
        /// With a path, a failed or aborted load disposes the form and throws, so no editor is
        /// returned.
        /// </summary>
        public EditorForm(string file)
        {
            InitializeComponent();
            if (file == null) NewFile();
            else if (!LoadFromFile(file)) { this.Dispose(); throw new Exception(); }
            this.textBox.HideSelection = false;
            this.textBox.ShortcutsEnabled = true;
            this.textBox.AllowDrop = true;
            this.textBox.DragDrop += new DragEventHandler(textBox_DragDrop);
            this.textBox.DragEnter += new DragEventHandler(textBox_DragEnter);
            // TextChanged is hooked only after the first document is set up, so that setup does
            // not run the hash check.
            this.textBox.TextChanged += new EventHandler(textBox_TextChanged);
            Shown += new EventHandler(EditorForm_Shown);
            this.KeyDown += new KeyEventHandler(EditorForm_KeyDown);
            // KeyPreview lets the form see keys before the focused control, so the shortcuts work
            // from any box.
            this.KeyPreview = true;
        }

        void EditorForm_Shown(object sender, EventArgs e)
        {
            textBox.Focus();
        }

        /// <summary>
        /// Only file drops get an effect; other dragged data gets none.
        /// </summary>
        void textBox_DragEnter(object sender, DragEventArgs e)
        { if (e.Data.GetDataPresent(DataFormats.FileDrop, false)) e.Effect = DragDropEffects.All; }

        void textBox_DragDrop(object sender, DragEventArgs e)
        {
            // Only the first of several dropped files is opened, and LoadFromFile still asks about
            // unsaved edits.
            String filename = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];
            LoadFromFile(filename);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancel in the save prompt keeps the form open, as does Yes when the save is then
            // cancelled or fails.
            if (PromptDYWTS()) e.Cancel = true;
            base.OnClosing(e);
        }
        
        /// <summary>
        /// Modifiers must match exactly, Ctrl alone or none, so combinations such as Ctrl+Shift
        /// pass through untouched. Listed keys are swallowed so the focused box does not also act
        /// on them, and unlisted keys get their default handling back.
        /// </summary>
        void EditorForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Control)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                switch (e.KeyCode)
                {
                    // Select all
                    case Keys.A:
                        // Only the form's direct children are searched, and all three text boxes
                        // are direct children. The inner break leaves the loop; the outer one
                        // leaves the switch.
                        foreach (Control c in this.Controls)
                            if (c is TextBox && c.Focused)
                            {
                                ((TextBox)c).SelectAll();
                                break;
                            }
                        break;
                    // Find next
                    case Keys.F:
                        // Unlike F3, Ctrl+F always takes a non-empty selection as the new search
                        // string.
                        if (textBox.SelectedText != "") tbSearch.Text = textBox.SelectedText;
                        FindNext();
                        break;
                    // Controls
                    case Keys.S:
                        SaveFile();
                        break;
                    case Keys.V:
                        // Lone \n characters from the clipboard become \r\n before insertion, so
                        // pasted text matches the box's newlines.
                        foreach (Control c in this.Controls)
                            if (c is TextBox && c.Focused)
                            {
                                ((TextBox)c).Paste(FixNewlines(Clipboard.GetText()));
                                break;
                            }
                        break;
                    case Keys.Z:
                        // Undo runs only when the focused box has something to undo.
                        foreach (Control c in this.Controls)
                            if ((c is TextBox && c.Focused) && ((TextBox)c).CanUndo)
                            { ((TextBox)c).Undo();
                                break; }
                        break;
                    case Keys.L:
                        LoadFile();
                        break;
                    case Keys.R:
                        this.tbReplace.Focus();
                        break;
                    case Keys.N:
                        NewFile();
                        break;
                    default:
                        e.Handled = false;
                        e.SuppressKeyPress = false;
                        break;
                }
            }
            else if (e.Modifiers == Keys.None)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                switch (e.KeyCode)
                {
                    // Reload
                    case Keys.F5:
                        // F5 rereads the file from disk, and it still asks first when there are
                        // unsaved edits.
                        if (FileExists) LoadFromFile(Filename);
                        else Status = "File has not been saved!";
                        break;
                    // Find next
                    case Keys.F3:
                        FindNext();
                        break;
                    default:
                        e.Handled = false;
                        e.SuppressKeyPress = false;
                        break;
                }
            }
        }


        void textBox_TextChanged(object sender, EventArgs e)
        {
            // Runs on each edit, including the ones made by loading and replacing.
            Saved = ContentText.GetHashCode() == OrigTextHash;
        }

        private void buttRpl_Click(object sender, EventArgs e)
        {
            ReplaceAll(tbSearch.Text, tbReplace.Text);
        }

        private void buttFind_Click(object sender, EventArgs e)
        {
            FindNext();
        }

        private void buttNew_Click(object sender, EventArgs e)
        {
            NewFile();
        }

        private void buttLoad_Click(object sender, EventArgs e)
        {
            LoadFile();
        }

        private void buttSave_Click(object sender, EventArgs e)
        {
            SaveFile();
        }

        private void buttSaveas_Click(object sender, EventArgs e)
        {
            SaveAs();
        }

        private void cbRegex_CheckedChanged(object sender, EventArgs e)
        {
            // The regex option boxes can be changed only while regex mode is on.
            this.panelRgxOpts.Enabled = this.cbRegex.Checked;
        }

        private void cbWordWrap_CheckedChanged(object sender, EventArgs e)
        {
            this.textBox.WordWrap = this.cbWordWrap.Checked;
            this.textBox.Focus();
        }

        private bool PromptDYWTS()
        {
            // Returns true when the caller must stop. With nothing unsaved, no question is asked.
            if (this.Saved) return false;
            // Cancel returns true, and so does Yes when the save is cancelled or fails. No discards
            // the changes.
            switch (MessageBox.Show(this, "Do you want to save your current file?", "Editor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation))
            {
                case DialogResult.Yes:
                    SaveFile();
                    // Saved shows whether SaveFile, possibly through Save As, actually wrote the
                    // file.
                    return !this.Saved;
                case DialogResult.Cancel:
                    return true;
            }
            return false;
        }

        void SrchNotFound()
        {
            // Moving the caret to 0 means the next Find Next starts from the top, even with wrap
            // off.
            ScrollToTop();
            Status = "Search string not found";
            MessageBox.Show(this, "The search string was not found.", "Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        void ScrollToTop()
        {
            // An empty selection at 0 plus ScrollToCaret brings the first line into view.
            textBox.Select(0, 0);
            textBox.ScrollToCaret();
        }

        // Helpers

        static string ParseUnicode(string text)
        {
            MatchCollection matches = Regex.Matches(text, @"\\u[0-9A-Fa-f]{4}");
            foreach (Match m in matches)
                text = text.Replace(m.Value, ((char)uint.Parse(m.Value.Substring(2), NumberStyles.HexNumber)).ToString());
            return text;
        }

        static string ParseEscape(string str)
        {
            // Order matters: \n is expanded before \r escapes are removed. For example, a\r\nb
            // typed as escapes ends as a, CR, LF, b, with one line break rather than two.
            str = str.Replace("\\t", "\t");
            str = str.Replace("\\n", "\r\n");
            str = str.Replace("\\r", "");
            str = str.Replace("\\0", "\0");
            str = str.Replace("\\b", "\b");
            return ParseUnicode(str);
        }

        /// <summary>
        /// \r\n is collapsed to \n first so that existing pairs are not doubled, then every \n is
        /// expanded; e.g. a\nb\r\nc becomes a\r\nb\r\nc. A lone \r is left as it is.
        /// </summary>
        static string FixNewlines(string str)
        { return str.Replace("\r\n","\n").Replace("\n","\r\n"); }

        /// <summary>
        /// For example, aaaa searched for aa gives 2: hits at 0 and 2, with the scan resuming at 2
        /// and then 4.
        /// </summary>
        private static int CountOccurances(string target, string str)
        {
            int c = 0;
            int i = 0;
            while (str.Length > 0)
            {
                i = target.IndexOf(str, i);
                if (i == -1) break;
                // Scanning resumes after the whole match, so occurrences are counted without
                // overlap. An empty search string, such as a search box holding only \r, counts 0.
                i += str.Length;
                c++;
            }
            return c;
        }
        private static int CountOccurances(string target, char chr) { return CountOccurances(target, chr.ToString()); }
    }
}
