namespace ElteNo
{
    partial class SwfHelpDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) ) {
                components.Dispose();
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
            this.btnClose = new System.Windows.Forms.Button();
            this.lnkFlash = new System.Windows.Forms.LinkLabel();
            this.lblFileError = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.btnClose.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnClose.Location = new System.Drawing.Point( 0, 543 );
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size( 792, 23 );
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler( this.btnClose_Click );
            this.lnkFlash.AutoSize = true;
            this.lnkFlash.Location = new System.Drawing.Point( 208, 226 );
            this.lnkFlash.Name = "lnkFlash";
            this.lnkFlash.Size = new System.Drawing.Size( 52, 13 );
            this.lnkFlash.TabIndex = 2;
            this.lnkFlash.TabStop = true;
            this.lnkFlash.Text = "Get Flash";
            this.lnkFlash.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler( this.lnkFlash_LinkClicked );
            this.lblFileError.Location = new System.Drawing.Point( 12, 226 );
            this.lblFileError.Name = "lblFileError";
            this.lblFileError.Size = new System.Drawing.Size( 768, 314 );
            this.lblFileError.TabIndex = 3;
            this.lblFileError.Text = "Error loading help file: ";
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 792, 566 );
            this.Controls.Add( this.lblFileError );
            this.Controls.Add( this.lnkFlash );
            this.Controls.Add( this.btnClose );
            this.Name = "SwfHelpDialog";
            this.ShowIcon = false;
            this.Text = "Help";
            this.ResumeLayout( false );
            this.PerformLayout();
        }
        #endregion

        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.LinkLabel lnkFlash;
        private System.Windows.Forms.Label lblFileError;
    }
}
