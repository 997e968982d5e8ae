namespace CodeksServiceManager
{
	partial class frmCertificates
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lvCertificateList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.bCancel = new System.Windows.Forms.Button();
			this.bSave = new System.Windows.Forms.Button();
			this.lblProtocolMode = new System.Windows.Forms.Label();
			this.comboBoxProtocol = new System.Windows.Forms.ComboBox();
			this.lblProtocolVersion = new System.Windows.Forms.Label();
			this.comboBoxProtocolVersion = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// lvCertificateList
			// 
			this.lvCertificateList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lvCertificateList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnHeader1,
			this.columnHeader2,
			this.columnHeader3,
			this.columnHeader4});
			this.lvCertificateList.FullRowSelect = true;
			this.lvCertificateList.GridLines = true;
			this.lvCertificateList.Location = new System.Drawing.Point(12, 12);
			this.lvCertificateList.MultiSelect = false;
			this.lvCertificateList.Name = "lvCertificateList";
			this.lvCertificateList.Size = new System.Drawing.Size(951, 190);
			this.lvCertificateList.TabIndex = 0;
			this.lvCertificateList.UseCompatibleStateImageBehavior = false;
			this.lvCertificateList.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Issued to";
			this.columnHeader1.Width = 353;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Issued By";
			this.columnHeader2.Width = 477;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Expiration Date";
			this.columnHeader3.Width = 117;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Thumbprint";
			this.columnHeader4.Width = 0;
			// 
			// bCancel
			// 
			this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bCancel.Location = new System.Drawing.Point(851, 216);
			this.bCancel.Name = "bCancel";
			this.bCancel.Size = new System.Drawing.Size(112, 23);
			this.bCancel.TabIndex = 4;
			this.bCancel.Text = "Cancel";
			this.bCancel.UseVisualStyleBackColor = true;
			this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
			// 
			// bSave
			// 
			this.bSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bSave.Location = new System.Drawing.Point(733, 216);
			this.bSave.Name = "bSave";
			this.bSave.Size = new System.Drawing.Size(112, 23);
			this.bSave.TabIndex = 3;
			this.bSave.Text = "Save";
			this.bSave.UseVisualStyleBackColor = true;
			this.bSave.Click += new System.EventHandler(this.bSave_Click);
			// 
			// lblProtocolMode
			// 
			this.lblProtocolMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblProtocolMode.AutoSize = true;
			this.lblProtocolMode.BackColor = System.Drawing.Color.Transparent;
			this.lblProtocolMode.Font = new System.Drawing.Font("Verdana", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.lblProtocolMode.ForeColor = System.Drawing.Color.Black;
			this.lblProtocolMode.Location = new System.Drawing.Point(262, 217);
			this.lblProtocolMode.Name = "lblProtocolMode";
			this.lblProtocolMode.Size = new System.Drawing.Size(118, 18);
			this.lblProtocolMode.TabIndex = 23;
			this.lblProtocolMode.Text = "Protocol mode";
			// 
			// comboBoxProtocol
			// 
			this.comboBoxProtocol.AllowDrop = true;
			this.comboBoxProtocol.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.comboBoxProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxProtocol.FormattingEnabled = true;
			this.comboBoxProtocol.Items.AddRange(new object[] {
			"HTTP",
			"HTTPS"});
			this.comboBoxProtocol.Location = new System.Drawing.Point(386, 218);
			this.comboBoxProtocol.MaxDropDownItems = 3;
			this.comboBoxProtocol.MaximumSize = new System.Drawing.Size(100, 0);
			this.comboBoxProtocol.Name = "comboBoxProtocol";
			this.comboBoxProtocol.Size = new System.Drawing.Size(100, 21);
			this.comboBoxProtocol.TabIndex = 1;
			// 
			// lblProtocolVersion
			// 
			this.lblProtocolVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblProtocolVersion.AutoSize = true;
			this.lblProtocolVersion.BackColor = System.Drawing.Color.Transparent;
			this.lblProtocolVersion.Font = new System.Drawing.Font("Verdana", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
			this.lblProtocolVersion.ForeColor = System.Drawing.Color.Black;
			this.lblProtocolVersion.Location = new System.Drawing.Point(492, 217);
			this.lblProtocolVersion.Name = "lblProtocolVersion";
			this.lblProtocolVersion.Size = new System.Drawing.Size(129, 18);
			this.lblProtocolVersion.TabIndex = 24;
			this.lblProtocolVersion.Text = "Protocol version";
			// 
			// comboBoxProtocolVersion
			// 
			this.comboBoxProtocolVersion.AllowDrop = true;
			this.comboBoxProtocolVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.comboBoxProtocolVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxProtocolVersion.DropDownWidth = 159;
			this.comboBoxProtocolVersion.FormattingEnabled = true;
			this.comboBoxProtocolVersion.Items.AddRange(new object[] {
			"Default",
			"HTTP/1.1",
			"HTTP/1.1 & HTTP/2",
			"HTTP/1.1 & HTTP/2 & HTTP/3",
			"HTTP/2",
			"HTTP/3"});
			this.comboBoxProtocolVersion.Location = new System.Drawing.Point(627, 218);
			this.comboBoxProtocolVersion.MaxDropDownItems = 3;
			this.comboBoxProtocolVersion.MaximumSize = new System.Drawing.Size(100, 0);
			this.comboBoxProtocolVersion.Name = "comboBoxProtocolVersion";
			this.comboBoxProtocolVersion.Size = new System.Drawing.Size(100, 21);
			this.comboBoxProtocolVersion.TabIndex = 2;
			// 
			// frmCertificates
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(975, 251);
			this.Controls.Add(this.lblProtocolVersion);
			this.Controls.Add(this.comboBoxProtocolVersion);
			this.Controls.Add(this.lblProtocolMode);
			this.Controls.Add(this.comboBoxProtocol);
			this.Controls.Add(this.bSave);
			this.Controls.Add(this.bCancel);
			this.Controls.Add(this.lvCertificateList);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.Name = "frmCertificates";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SSL Certificates";
			this.Load += new System.EventHandler(this.frmCertificates_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.ListView lvCertificateList;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.Button bCancel;
		private System.Windows.Forms.Button bSave;
		private System.Windows.Forms.Label lblProtocolMode;
		private System.Windows.Forms.ComboBox comboBoxProtocol;
		private System.Windows.Forms.Label lblProtocolVersion;
		private System.Windows.Forms.ComboBox comboBoxProtocolVersion;
	}
}
