using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CourseDocuments;

namespace Zenralia.Setup;

internal sealed class InstallForm : Form
{
    private const int AttestationReady = 0, AttestationSoftwareOnly = 10, AttestationDeclined = 11, AttestationPending = 13;
    private bool busy, complete;
    private readonly Label status = new()
    {
        Name = "status",
        AutoSize = true,
        Dock = DockStyle.Top,
        Text = "安装到当前 Windows 用户，自动准备阅读组件和设备保护。\n首次配置设备保护时，Windows 可能需要你确认一次权限。",
        Margin = new(0, 0, 0, 22),
        MinimumSize = new(0, 72),
    };
    private readonly Button install = new()
    {
        Name = "install",
        Text = "一键安装",
        AutoSize = true,
        MinimumSize = new(144, 42),
        Padding = new(18, 7, 18, 7),
        Margin = new(0),
        BackColor = Color.FromArgb(0, 120, 212),
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        UseVisualStyleBackColor = false,
    };
    private readonly Button choose = new()
    {
        Name = "choose", Text = "更改…", AutoSize = true, MinimumSize = new(84, 34), Margin = new(12, 0, 0, 0),
    };
    private readonly TextBox destination = new()
    {
        Name = "destination", Dock = DockStyle.Fill, Margin = new(0, 3, 0, 0),
    };
    private readonly TableLayoutPanel location = new()
    {
        Name = "location", AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 2,
        Margin = new(0, 0, 0, 12),
    };
    private readonly Label selected = new()
    {
        Name = "selected",
        AutoSize = true,
        Dock = DockStyle.Top,
        ForeColor = Color.FromArgb(95, 105, 115),
        Text = "安装后可从桌面或开始菜单打开阅读器。",
        Margin = new(0, 0, 0, 20),
    };
    private readonly TableLayoutPanel layout = new()
    {
        Name = "layout", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new(28),
        Margin = new(0),
    };
    public InstallForm()
    {
        SuspendLayout();
        layout.SuspendLayout();
        AutoScaleDimensions = new(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new("Microsoft YaHei UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
        Text = "安装越造阅读器";
        BackColor = Color.White;
        ClientSize = new(640, 420);
        MinimumSize = SizeFromClientSize(new(540, 390));
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        using var stream = typeof(Program).Assembly.GetManifestResourceStream("Reader.ico");
        if (stream is not null) Icon = new(stream);
        var title = new Label
        {
            Name = "title",
            Text = "越造阅读器",
            AutoSize = true,
            Dock = DockStyle.Top,
            Font = new("Microsoft YaHei UI", 18F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = Color.FromArgb(24, 43, 62),
            Margin = new(0, 0, 0, 22),
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (var i = 0; i < 6; i++) layout.RowStyles.Add(new(i == 4 ? SizeType.Percent : SizeType.AutoSize, i == 4 ? 100 : 0));
        var actions = new FlowLayoutPanel
        {
            Name = "actions", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new(0),
            Padding = new(0, 14, 0, 0),
        };
        install.FlatAppearance.BorderSize = 0;
        actions.Controls.Add(install);
        destination.Text = InstallEngine.Current.Root;
        location.ColumnStyles.Add(new(SizeType.Percent, 100));
        location.ColumnStyles.Add(new(SizeType.AutoSize));
        var locationLabel = new Label
        {
            Name = "locationCaption", Text = "安装位置", AutoSize = true, Margin = new(0, 0, 0, 8),
        };
        location.Controls.Add(locationLabel, 0, 0);
        location.SetColumnSpan(locationLabel, 2);
        location.Controls.Add(destination, 0, 1);
        location.Controls.Add(choose, 1, 1);
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(status, 0, 1);
        layout.Controls.Add(location, 0, 2);
        layout.Controls.Add(selected, 0, 3);
        layout.Controls.Add(actions, 0, 5);
        Controls.Add(layout);
        layout.SizeChanged += (_, _) => WrapLabels();
        choose.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog();
            dialog.Description = "选择安装文件夹";
            dialog.UseDescriptionForTitle = true;
            dialog.SelectedPath = destination.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK)
                destination.Text = Path.GetFileName(Path.TrimEndingDirectorySeparator(dialog.SelectedPath)) is
                    "越造阅读器" or "ZenraliaReader"
                    ? dialog.SelectedPath
                    : Path.Combine(dialog.SelectedPath, "越造阅读器");
        };
        install.Click += async (_, _) =>
        {
            if (complete)
            {
                try { InstallEngine.Current.Launch(); Close(); }
                catch { status.Text = "安装已完成，但暂时无法启动。请从桌面快捷方式重试。"; }
                return;
            }
            await Install();
        };
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        layout.ResumeLayout(true);
        ResumeLayout(true);
        WrapLabels();
    }
    private void WrapLabels()
    {
        var width = Math.Max(120, layout.ClientSize.Width - layout.Padding.Horizontal);
        foreach (var label in new[] { status, selected })
            if (label.MaximumSize.Width != width) label.MaximumSize = new(width, 0);
    }
    private async Task Install()
    {
        ReaderJourney.Record("install_started");
        busy = true;
        install.Enabled = false;
        choose.Enabled = false;
        destination.Enabled = false;
        try
        {
            status.Text = "正在准备安装文件…";
            using var payload = await Task.Run(static () => new BundledPayload());
            var metadataPath = payload.Metadata;
            if (new FileInfo(metadataPath).Length > 64 * 1024)
                throw new InvalidDataException();
            using var metadata = JsonDocument.Parse(File.ReadAllBytes(metadataPath));
            var engine = InstallEngine.At(destination.Text.Trim());
            var release = engine.Release(metadata.RootElement);
            ReaderJourney.Build(release.version, release.release);
            engine.CheckTarget();
            engine.Profile(null);
            status.Text = "正在校验并安装阅读器…";
            var helper = await Task.Run(() => engine.Install(
                payload.Archive,
                metadata.RootElement,
                Environment.ProcessPath));
            await RuntimePreparation.Ensure(text => status.Text = text, CancellationToken.None);
            status.Text = "正在配置设备保护…\n如果 Windows 请求权限，请点击“是”。";
            int setup;
            try { setup = await MachineAttestation.Prepare(); }
            catch { setup = AttestationPending; }
            Program.Register(engine, helper, release.version);
            Directory.CreateDirectory(engine.State);
            var result = Path.Combine(engine.State, "installation-result.json");
            File.WriteAllText(result, JsonSerializer.Serialize(new
            {
                installed = true, version = release.version, channel = release.release,
                setup = setup == AttestationReady ? "ready"
                    : setup == AttestationDeclined ? "permission-declined"
                    : setup == AttestationSoftwareOnly ? "software-compatibility" : "pending",
                machineSetup = setup,
                at = DateTimeOffset.Now,
                migratesLegacyProfiles = true,
            }));
            ReaderJourney.Record("install_ready");
            status.Text = setup == AttestationReady
                ? "安装完成，设备保护已准备就绪。\n登录后由服务器验证并更新保护等级。"
                : setup == AttestationSoftwareOnly
                    ? "安装完成，将使用软件兼容保护。"
                    : "安装完成，设备认证暂未完成，可先正常使用。\n稍后可重新运行安装包修复设备认证。";
            selected.Text = "桌面和开始菜单已添加快捷方式。\n安装目录内提供“卸载越造阅读器.exe”。";
            location.Visible = false;
            complete = true;
            install.Text = "打开阅读器";
        }
        catch (Exception exception)
        {
            ReaderJourney.Record("install_failed",
                exception is UnauthorizedAccessException ? "permission" : exception is IOException ? "io" : "setup");
            status.Text = exception is ReaderProfileException
                ? "检测到多份本机记录。原记录已保留，请联系管理员确认。"
                : exception is UnauthorizedAccessException
                ? "没有权限写入此安装位置，请选择其他可写文件夹后重试。"
                : exception is IOException
                ? "安装未完成，请确认安装文件夹为空或属于越造阅读器，并关闭阅读器后重试。\n原有账号、笔记和设备凭证均保留。"
                : "安装未完成，请检查网络、关闭阅读器后重试。\n原有账号、笔记和设备凭证均保留。";
            install.Text = "重试安装";
            choose.Enabled = true;
            destination.Enabled = true;
        }
        finally
        {
            busy = false;
            install.Enabled = true;
        }
    }
}
