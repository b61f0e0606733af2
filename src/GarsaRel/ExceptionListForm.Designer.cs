namespace GarsaRel
{
    partial class ExceptionListForm
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExceptionListForm));
            this.ExceptionListWindow = new GALVITEC.Controls.DbListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.CloseAllButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ExceptionListWindow
            // 
            this.ExceptionListWindow.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.ExceptionListWindow.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ExceptionListWindow.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.ExceptionListWindow.FullRowSelect = true;
            this.ExceptionListWindow.GridLines = true;
            this.ExceptionListWindow.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ExceptionListWindow.Location = new System.Drawing.Point(12, 12);
            this.ExceptionListWindow.MultiSelect = false;
            this.ExceptionListWindow.Name = "ExceptionListWindow";
            this.ExceptionListWindow.PortName = null;
            this.ExceptionListWindow.Size = new System.Drawing.Size(459, 207);
            this.ExceptionListWindow.TabIndex = 2;
            this.ExceptionListWindow.UseCompatibleStateImageBehavior = false;
            this.ExceptionListWindow.View = System.Windows.Forms.View.Details;
            this.ExceptionListWindow.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ExceptionListWindow_MouseDown);
            this.ExceptionListWindow.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ExceptionListWindow_MouseUp);
            this.columnHeader1.Width = 0;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Port Name";
            this.columnHeader2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader2.Width = 74;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Error";
            this.columnHeader3.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader3.Width = 381;
            // 
            // CloseAllButton
            // 
            this.CloseAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseAllButton.Location = new System.Drawing.Point(369, 225);
            this.CloseAllButton.Name = "CloseAllButton";
            this.CloseAllButton.Size = new System.Drawing.Size(75, 23);
            this.CloseAllButton.TabIndex = 3;
            this.CloseAllButton.Text = "Close All";
            this.CloseAllButton.UseVisualStyleBackColor = true;
            this.CloseAllButton.Click += new System.EventHandler(this.CloseAllButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.Location = new System.Drawing.Point(288, 225);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.TabIndex = 4;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // ExceptionListForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(483, 278);
            this.ControlBox = false;
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.CloseAllButton);
            this.Controls.Add(this.ExceptionListWindow);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(490, 294);
            this.Name = "ExceptionListForm";
            this.Text = "Error List";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExceptionListForm_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion

        private GALVITEC.Controls.DbListView ExceptionListWindow;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Button CloseAllButton;
        private System.Windows.Forms.Button CloseButton;
    }
}
