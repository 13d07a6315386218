/*
 * Shows one checkbox per trend parameter and reports the user's choice through events. Initialize
 * must be called before the form first loads: it builds the boxes from the owner's AllTrendIDs and
 * allocates checkedList, which Load fills with a snapshot of the checked states. OK raises
 * DialogTrendOk and Open raises DialogTrendOpen, and each then hides the form. Cancel writes the
 * snapshot back and closes. DialogMode sets the title and whether Open or Cancel is shown each
 * time the form is activated or made visible.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace TrendEditor
{
    public class DialogTrendSelect : Form
    {
        public delegate void DialogTrendOkHandler();
        /// <summary>
        /// Raised directly by the OK and Open handlers without a null check, so a subscriber must
        /// be attached to each before the buttons are used.
        /// </summary>
        public event DialogTrendOkHandler DialogTrendOk;

        public delegate void DialogTrendOpenHandler();
        public event DialogTrendOpenHandler DialogTrendOpen;

        TrendEditor trendEditorParent;

        private TrendDialogMode dialogMode;
        private TrendDialogParameterOrder parameterOrder;

        #region public properties
        public TrendDialogMode DialogMode
        {
            get { return dialogMode; }
            set { dialogMode = value; }
        }

        public TrendDialogParameterOrder ParameterOrder
        {
            get { return parameterOrder; }
            set { parameterOrder = value; }
        }
        public GroupBox ParameterGroupBox
        {
            get { return groupBoxTrends; }
        }
        #endregion
        
        private System.Windows.Forms.GroupBox groupBoxTrends;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button openButton;

        private bool[] checkedList;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public DialogTrendSelect()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Replaces the icon that InitializeComponent loaded from this form's resources with
            // the one stored for TrendEditor.
            System.Resources.ResourceManager resources =
                new System.Resources.ResourceManager(typeof(TrendEditor));
            this.Icon = (Icon)resources.GetObject("$this.Icon");

            // Runs after InitializeComponent so the translated texts overwrite the designer
            // defaults.
            translateGUI();

            this.KeyDown += new System.Windows.Forms.KeyEventHandler(KeyDownHandler);

            // The form will receive key events before its controls do.
            this.KeyPreview = true;

            // Shown modeless at start and then hidden, this form stays open; Mono's ShowDialog
            // disables every enabled open form, this one too, so it is enabled when it shows.
            // Mono raises no Activated for it, so the title and buttons follow DialogMode here too.
            this.VisibleChanged += delegate { if (Visible) { Enabled = true; DialogTrendSelect_Activated(this, EventArgs.Empty); } };
        }

        /// <summary>
        /// This method is called when the form receives KeyDown events (i.e.,
        /// when the user presses down a keyboard key.)
        /// </summary>
        private void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F1)
            {
                TrendEditor.ShowHelp();
                // Marking the key handled keeps F1 from reaching the focused checkbox or button.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
 
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = 
                new System.ComponentModel.ComponentResourceManager(typeof(DialogTrendSelect));
            this.groupBoxTrends = new System.Windows.Forms.GroupBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.openButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // groupBoxTrends
            // 
            this.groupBoxTrends.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxTrends.Location = new System.Drawing.Point(5, 7);
            this.groupBoxTrends.Name = "groupBoxTrends";
            this.groupBoxTrends.Size = new System.Drawing.Size(379, 39);
            this.groupBoxTrends.TabIndex = 0;
            this.groupBoxTrends.TabStop = false;
            this.groupBoxTrends.Text = "Parameters in this trend";
            // 
            // okButton
            // 
            this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.okButton.Location = new System.Drawing.Point(157, 62);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(76, 22);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(306, 62);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(76, 22);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // openButton
            // 
            this.openButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.openButton.Location = new System.Drawing.Point(8, 62);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(76, 22);
            this.openButton.TabIndex = 3;
            this.openButton.Text = "Open...";
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // DialogTrendSelect
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(390, 96);
            this.ControlBox = false;
            this.Controls.Add(this.openButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.groupBoxTrends);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DialogTrendSelect";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "DialogTrendSelect";
            this.Activated += new System.EventHandler(this.DialogTrendSelect_Activated);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DialogTrendSelect_FormClosed);
            this.Load += new System.EventHandler(this.DialogTrendSelect_Load);
            this.ResumeLayout(false);

        }
		#endregion

        public void Initialize(TrendEditor _owner)
        {
            this.Owner = _owner;
            SortedList allParameterIds = _owner.AllTrendIDs;

            // Checkboxes are built only on the first call. Later calls keep the existing boxes,
            // their checked states, the snapshot Cancel restores, and their order, even if
            // ParameterOrder has changed. Each call still resizes the form.
            if (groupBoxTrends.Controls.Count < 1)
                this.checkedList = new bool[allParameterIds.Count];
            // By name: the SortedList is ordered by key, so boxes appear alphabetically by the
            // shown parameter name, each named with its trend id. Each box sits 19 pixels below
            // the previous one, starting at 18.
            if (groupBoxTrends.Controls.Count < 1 && parameterOrder == TrendDialogParameterOrder.ByParameterName)
            {
                for (int i = 0; i < allParameterIds.Count; i++)
                {
                    CheckBox tmpCheckBox = new CheckBox();
                    tmpCheckBox.Name = (string)allParameterIds.GetByIndex(i);
                    groupBoxTrends.Controls.Add(tmpCheckBox);

                    int itemHeight = 19;
                    tmpCheckBox.Location = new Point(10, 18 + i * itemHeight);
                    tmpCheckBox.Text = (string)allParameterIds.GetKey(i);
                    tmpCheckBox.Width = groupBoxTrends.Width - 20;
                }
            }
            else if (groupBoxTrends.Controls.Count < 1 && parameterOrder == TrendDialogParameterOrder.ByXmlTrendId)
            {
                // By trend id: for position i the entry whose value is the string of i is looked
                // up, so ids are expected to run 0..Count-1 and box i carries id i.
                for (int i = 0; i < allParameterIds.Count; i++)
                {
                    int tmpIndex = allParameterIds.IndexOfValue(Convert.ToString(i));
                    CheckBox tmpCheckBox = new CheckBox();
                    tmpCheckBox.Name = Convert.ToString(i);
                    groupBoxTrends.Controls.Add(tmpCheckBox);

                    int itemHeight = 19;
                    tmpCheckBox.Location = new Point(10, 18 + i * itemHeight);
                    tmpCheckBox.Text = (string)allParameterIds.GetKey(tmpIndex);
                    tmpCheckBox.Width = groupBoxTrends.Width - 20;
                }
            }
            // Height grows 19 pixels per parameter, and the group box, anchored on all sides,
            // stretches with the form. Four parameters give 124 + 76 = 200.
            this.Height = 124 + allParameterIds.Count * 19;
        }

        private void cancelButton_Click(object sender, System.EventArgs e)
        {
            // Restores by position, so checkedList[i] must match the i-th box in the group.
            for (int i = 0; i < checkedList.Length; i++)
                ((CheckBox)ParameterGroupBox.Controls[i]).Checked = this.checkedList[i];

            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void okButton_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
            DialogTrendOk();
            // The form is hidden rather than closed, so the boxes and their states stay in place
            // until it is shown again.
            this.Visible = false;
        }

        private void openButton_Click(object sender, System.EventArgs e)
        {
            DialogTrendOpen();
            this.Visible = false;
        }

        public void Reset(bool defaultSet)
        {
            foreach (CheckBox checkbox in groupBoxTrends.Controls)
            {
                // When defaultSet is true, boxes whose trend id is 3 or lower are checked and the
                // rest cleared; when it is false, every box is cleared. Each box Name must parse
                // as an integer.
                if (Convert.ToInt32(checkbox.Name) <= 3 & defaultSet) checkbox.Checked = true;
                else checkbox.Checked = false;
            }
        }

        private void DialogTrendSelect_Activated(object sender, System.EventArgs e)
        {
            // Select mode shows Cancel and hides Open; New mode does the reverse. Any other mode
            // leaves the title and buttons as they were.
            if (dialogMode == TrendDialogMode.Select)
            {
                this.Text = translate.trendselectTrendParametersText;
                openButton.Visible = false;
                cancelButton.Visible = true;
            }
            else if (dialogMode == TrendDialogMode.New)
            {
                this.Text = translate.trendselectNewTrendText;
                openButton.Visible = true;
                cancelButton.Visible = false;
            }
        }

		public int GroupBoxIdFromTrendId(int id)
		{
            // Returns the position of the box named with the given id, or -1. In ByXmlTrendId
            // order the position equals the id; in ByParameterName order it is the box's
            // alphabetical position.
            for (int i = 0; i < groupBoxTrends.Controls.Count; i++)
            {
                if (groupBoxTrends.Controls[i].Name.Equals(Convert.ToString(id)))
                    return i;
            }

            return -1;
		}

        private void DialogTrendSelect_Load(object sender, System.EventArgs e)
        {
            // Needs Initialize to have run, so that checkedList exists and matches the number of
            // boxes.
            for (int i = 0; i < checkedList.Length; i++)
            {
                CheckBox cb = (CheckBox)ParameterGroupBox.Controls[i];
                checkedList[i] = cb.Checked;
            }
        }

        private void DialogTrendSelect_FormClosed(object sender, FormClosedEventArgs e)
        {
            okButton.Focus();
        }

        private void translateGUI()
        {
            cancelButton.Text = translate.Cancel;
            okButton.Text = translate.OK;
            openButton.Text = Translator.resTranslate("trendEditOpen...Text");
            groupBoxTrends.Text = translate.ParamsInTrend;
        }
	}
}
