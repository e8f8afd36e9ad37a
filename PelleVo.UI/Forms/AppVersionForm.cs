using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;
using PelleVo.UI.Theming;

namespace PelleVo.UI.Forms;

/// <summary>The installed program's version and the API server it talks to.</summary>
public sealed class AppVersionForm : Form
{
    public AppVersionForm()
    {
        Text = "App version";
        Width = 480;
        Height = 200;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(0, "Version", WindowsAppUpdateCheck.CurrentDisplayVersion());
        AddRow(1, "API server", AppConfiguration.GetApiBaseUrl());

        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, Dock = DockStyle.Bottom };
        Controls.Add(layout);
        Controls.Add(close);
        CancelButton = close;
        ThemeEngine.ApplyTheme(this, SessionContext.CurrentTheme);

        void AddRow(int r, string label, string value)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 6) }, 0, r);
            layout.Controls.Add(new Label { Text = value, Name = label, AutoSize = true, Padding = new Padding(0, 6, 0, 6) }, 1, r);
        }
    }
}
