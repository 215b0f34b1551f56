using System.Drawing;
using System.Windows.Forms;

namespace ZalraRix
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        private Panel pnlHeader;
        private Label lblTitle;
        private Label lblNote;
        private Label lblSubtitle;
        private Button btnSync;
        private Panel pnlLogContainer;
        private TextBox txtLog;
        private Panel pnlFooter;
        private ProgressBar progressBar1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel stsConnection;
        private ToolStripStatusLabel stsSync;
        private ToolStripStatusLabel stsDurum;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlHeader = new Panel();
            this.btnSync = new Button();
            this.lblNote = new Label();
            this.lblSubtitle = new Label();
            this.lblTitle = new Label();
            this.pnlLogContainer = new Panel();
            this.txtLog = new TextBox();
            this.pnlFooter = new Panel();
            this.statusStrip1 = new StatusStrip();
            this.stsConnection = new ToolStripStatusLabel();
            this.stsSync = new ToolStripStatusLabel();
            this.stsDurum = new ToolStripStatusLabel();
            this.progressBar1 = new ProgressBar();

            this.pnlHeader.SuspendLayout();
            this.pnlLogContainer.SuspendLayout();
            this.pnlFooter.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();

            // pnlHeader
            this.pnlHeader.BackColor = Color.FromArgb(27, 79, 114);
            this.pnlHeader.Controls.Add(this.btnSync);
            this.pnlHeader.Controls.Add(this.lblNote);
            this.pnlHeader.Controls.Add(this.lblSubtitle);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = DockStyle.Top;
            this.pnlHeader.Location = new Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Padding = new Padding(20, 12, 20, 12);
            this.pnlHeader.Size = new Size(884, 152);
            this.pnlHeader.TabIndex = 0;

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 15.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte) (162)));
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Location = new Point(20, 12);
            this.lblTitle.MaximumSize = new Size(620, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Galravia EFatura Kullanıcı Güncelleme Servisi";

            // lblNote
            this.lblNote.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)));
            this.lblNote.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte) (162)));
            this.lblNote.ForeColor = Color.FromArgb(255, 213, 79);
            this.lblNote.Location = new Point(22, 46);
            this.lblNote.Name = "lblNote";
            this.lblNote.Size = new Size(620, 22);
            this.lblNote.TabIndex = 3;
            this.lblNote.Text = "Not: GalraVia.ini veya GalraviaManager.ini ile çalışır.";

            // lblSubtitle
            this.lblSubtitle.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)));
            this.lblSubtitle.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (162)));
            this.lblSubtitle.ForeColor = Color.White;
            this.lblSubtitle.Location = new Point(22, 72);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new Size(620, 36);
            this.lblSubtitle.TabIndex = 1;
            this.lblSubtitle.Text = "GİB kullanıcı listesi — veritabanı senkronizasyonu (Hızlı Teknoloji)";

            // btnSync
            this.btnSync.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnSync.BackColor = Color.FromArgb(46, 92, 138);
            this.btnSync.Cursor = Cursors.Hand;
            this.btnSync.FlatAppearance.BorderSize = 0;
            this.btnSync.FlatStyle = FlatStyle.Flat;
            this.btnSync.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte) (162)));
            this.btnSync.ForeColor = Color.White;
            this.btnSync.Location = new Point(648, 106);
            this.btnSync.Name = "btnSync";
            this.btnSync.Size = new Size(216, 34);
            this.btnSync.TabIndex = 2;
            this.btnSync.Text = "E-Fatura Kullanıcılarını Güncelle";
            this.btnSync.UseVisualStyleBackColor = false;
            this.btnSync.Click += new System.EventHandler(this.btnSync_Click);

            // pnlLogContainer
            this.pnlLogContainer.BackColor = Color.FromArgb(230, 233, 237);
            this.pnlLogContainer.Controls.Add(this.txtLog);
            this.pnlLogContainer.Dock = DockStyle.Fill;
            this.pnlLogContainer.Location = new Point(0, 152);
            this.pnlLogContainer.Name = "pnlLogContainer";
            this.pnlLogContainer.Padding = new Padding(12, 10, 12, 10);
            this.pnlLogContainer.Size = new Size(884, 403);
            this.pnlLogContainer.TabIndex = 1;

            // txtLog
            this.txtLog.BackColor = Color.FromArgb(18, 18, 18);
            this.txtLog.BorderStyle = BorderStyle.FixedSingle;
            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (162)));
            this.txtLog.ForeColor = Color.FromArgb(230, 230, 230);
            this.txtLog.Location = new Point(12, 10);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.Size = new Size(860, 383);
            this.txtLog.TabIndex = 0;

            // pnlFooter
            this.pnlFooter.Controls.Add(this.statusStrip1);
            this.pnlFooter.Controls.Add(this.progressBar1);
            this.pnlFooter.Dock = DockStyle.Bottom;
            this.pnlFooter.Location = new Point(0, 521);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new Size(884, 40);
            this.pnlFooter.TabIndex = 2;

            // progressBar1
            this.progressBar1.Dock = DockStyle.Top;
            this.progressBar1.Location = new Point(0, 0);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(884, 12);
            this.progressBar1.TabIndex = 0;

            // statusStrip1
            this.statusStrip1.Dock = DockStyle.Bottom;
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
                this.stsConnection,
                this.stsSync,
                this.stsDurum});
            this.statusStrip1.Location = new Point(0, 12);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(884, 28);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";

            // stsConnection
            this.stsConnection.Name = "stsConnection";
            this.stsConnection.Size = new Size(118, 23);
            this.stsConnection.Spring = true;
            this.stsConnection.Text = "Bağlantı: yükleniyor…";
            this.stsConnection.TextAlign = ContentAlignment.MiddleLeft;

            // stsSync
            this.stsSync.BorderSides = ToolStripStatusLabelBorderSides.Left;
            this.stsSync.BorderStyle = Border3DStyle.Etched;
            this.stsSync.Name = "stsSync";
            this.stsSync.Size = new Size(320, 23);
            this.stsSync.Text = "Senkron: —";

            // stsDurum
            this.stsDurum.BorderSides = ToolStripStatusLabelBorderSides.Left;
            this.stsDurum.BorderStyle = Border3DStyle.Etched;
            this.stsDurum.Name = "stsDurum";
            this.stsDurum.Size = new Size(90, 23);
            this.stsDurum.Text = "Durum: hazır";

            // MainForm
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(240, 240, 240);
            this.ClientSize = new Size(884, 561);
            this.Controls.Add(this.pnlLogContainer);
            this.Controls.Add(this.pnlFooter);
            this.Controls.Add(this.pnlHeader);
            this.MinimumSize = new Size(720, 480);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Galravia EFatura Kullanıcı Güncelleme Servisi";
            this.Load += new System.EventHandler(this.MainForm_Load);

            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.pnlLogContainer.ResumeLayout(false);
            this.pnlLogContainer.PerformLayout();
            this.pnlFooter.ResumeLayout(false);
            this.pnlFooter.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
