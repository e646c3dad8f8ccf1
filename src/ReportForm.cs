using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EmptyFolder
{
    /// <summary>
    /// The error report. It sends what the user wrote, the recent failures, the folder and an
    /// optional file to the settings' ReportUrl as multipart/form-data.
    /// </summary>
    internal class ReportForm : Form
    {
        private readonly Settings settings;
        private readonly string fails;
        private readonly string folder;
        private TextBox txtWhat;
        private Label lblFile;
        private RoundButton btnSend;
        private string file;

        public ReportForm(Settings s, IEnumerable<string> fails, string folder)
        {
            settings = s;
            this.fails = string.Join("\n", fails ?? Enumerable.Empty<string>());
            this.folder = folder ?? "";
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "오류 신고 - " + AppInfo.Name;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Back;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 420);
            Build();
            ResumeLayout(false);
            PerformLayout();
        }

        private void Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 12, 14, 12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.Controls.Add(new Label { Text = "무슨 일이 있었는지 적어 주세요 (필수)", AutoSize = true, Font = Ui.Bold, Margin = new Padding(0, 0, 0, 4) });
            txtWhat = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 110 };
            root.Controls.Add(txtWhat);
            root.Controls.Add(new Label { Text = "최근 오류", AutoSize = true, Margin = new Padding(0, 8, 0, 4) });
            root.Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 70,
                Text = (fails.Length > 0 ? fails : "(없음)").Replace("\n", Environment.NewLine),
            });
            root.Controls.Add(new Label { Text = "폴더: " + (folder.Length > 0 ? folder : "(없음)"), AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 6, 0, 6) });

            var fileRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            Button btnFile = Ui.Btn("파일 첨부", 88, 28);
            btnFile.Click += delegate { PickFile(); };
            lblFile = new Label { Text = "(선택 사항)", AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(6, 7, 0, 0) };
            fileRow.Controls.Add(btnFile);
            fileRow.Controls.Add(lblFile);
            root.Controls.Add(fileRow);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var qna = new LinkLabel { Text = "묻고 답하기", AutoSize = true, Anchor = AnchorStyles.Left, LinkColor = AppInfo.AccentDark };
            qna.LinkClicked += delegate { Ui.OpenUrl(AppInfo.QnaUrl); };
            btnSend = Ui.AccentButton("보내기", 88, 30);
            btnSend.Margin = new Padding(0, 0, 6, 0);
            btnSend.Click += async delegate { await SendAsync(); };
            Button btnClose = Ui.Btn("닫기", 80, 30);
            btnClose.DialogResult = DialogResult.Cancel;
            // DialogResult closes only a modal form; --report-ui runs this one with Application.Run.
            btnClose.Click += delegate { Close(); };
            btnClose.Margin = new Padding(0);
            bottom.Controls.Add(qna, 0, 0);
            bottom.Controls.Add(btnSend, 1, 0);
            bottom.Controls.Add(btnClose, 2, 0);
            root.Controls.Add(bottom);
            Controls.Add(root);
            CancelButton = btnClose;
        }

        private void PickFile()
        {
            using (var dlg = new OpenFileDialog { Title = "첨부할 파일을 고르세요" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                file = dlg.FileName;
                lblFile.Text = Path.GetFileName(file);
            }
        }

        private async Task SendAsync()
        {
            string what = txtWhat.Text.Trim();
            if (what.Length == 0)
            {
                MessageBox.Show(this, "무슨 일이 있었는지 적어 주세요.", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtWhat.Focus();
                return;
            }
            btnSend.Enabled = false;
            UseWaitCursor = true;
            string error = null;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var form = new MultipartFormDataContent())
                {
                    form.Add(new StringContent(AppInfo.Id), "app");
                    form.Add(new StringContent(AppInfo.Version), "version");
                    form.Add(new StringContent(Environment.OSVersion.ToString()), "os");
                    form.Add(new StringContent(what), "text");
                    form.Add(new StringContent(fails), "fails");
                    form.Add(new StringContent(folder), "folder");
                    if (file != null)
                        form.Add(new ByteArrayContent(File.ReadAllBytes(file)), "file", Path.GetFileName(file));
                    HttpResponseMessage res = await http.PostAsync(settings.ReportUrl, form);
                    if (!res.IsSuccessStatusCode)
                        error = "서버 응답: " + (int)res.StatusCode;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (IsDisposed)
                return;
            UseWaitCursor = false;
            btnSend.Enabled = true;
            if (error != null)
            {
                MessageBox.Show(this, "보내지 못했습니다.\n" + error, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(this, "보냈습니다. 고맙습니다.", AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
