/*
 * Shows a small fixed-size dialog with a caller-supplied message, a grey hint line and two
 * buttons, and sizes itself to fit that content. The caller learns the user's choice from the
 * dialog result: the restart button returns Yes, and the close button, Enter and Esc all return
 * Cancel. The labels wrap at 420 pixels and the form grows or shrinks around them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EmptyFolder
{
    internal class MenuNoticeForm : Form
    {
        public MenuNoticeForm(string text)
        {
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Iz Empty Folder";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Padding = new Padding(18, 16, 18, 12)
            };
            // A MaximumSize of 420 by 0 caps the width so long text wraps, while a height of 0
            // leaves the height unlimited.
            var message = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Text = text,
                Margin = new Padding(0, 0, 0, 8)
            };
            var hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = AppInfo.Dim,
                Margin = new Padding(0, 0, 0, 14),
                Text = "메뉴가 안 보이거나 안 바뀌면 [탐색기 다시 시작]을 누르세요.\n열려 있던 폴더 창은 닫혔다가 다시 열립니다. PC를 다시 켜도 됩니다."
            };
            // With right-to-left flow, the first button added sits at the right edge, so the close
            // button ends up on the right and the restart button to its left.
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            var btnClose = new Button
            {
                Text = "닫기",
                Size = new Size(80, 30),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Cancel,
                Margin = new Padding(6, 0, 0, 0)
            };
            var btnRestart = new Button
            {
                Text = "탐색기 다시 시작",
                Size = new Size(134, 30),
                UseVisualStyleBackColor = true,
                DialogResult = DialogResult.Yes,
                Margin = new Padding(0)
            };
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnRestart);
            layout.Controls.Add(message);
            layout.Controls.Add(hint);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            // Both Enter and Esc map to the close button, so the only way to get DialogResult.Yes
            // is to click the restart button itself.
            AcceptButton = btnClose;
            CancelButton = btnClose;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
